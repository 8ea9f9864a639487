using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Newtonsoft.Json.Linq;

namespace EnterpriseIQ.Web.Tests
{
    // Reads the Cosmos DB stand-in directly, and gives in-process calls the signed-in user the site would have
    public static class Cosmos
    {
        // settings are read before any call sets HttpContext.Current: Mono's System.Web reads them from the web
        // configuration then
        private static readonly string databaseId = ConfigurationManager.AppSettings["databaseId"];
        private static readonly DocumentClient client = new DocumentClient(
            new Uri(ConfigurationManager.AppSettings["endpointUrl"]), ConfigurationManager.AppSettings["dbkey"]);

        public static List<JObject> Query(string collection, string sql, params object[] values)
        {
            var parameters = new SqlParameterCollection(values.Select((v, i) => new SqlParameter("@p" + i, v)));
            return client.CreateDocumentQuery<JObject>(UriFactory.CreateDocumentCollectionUri(databaseId, collection),
                new SqlQuerySpec(sql, parameters), new FeedOptions { EnableCrossPartitionQuery = true }).ToList();
        }

        // Waits for a write that the site makes without awaiting it
        public static List<JObject> Eventually(Func<List<JObject>, bool> done, string collection, string sql, params object[] values)
        {
            var result = Query(collection, sql, values);
            for (var i = 0; i < 50 && !done(result); i++)
            {
                Thread.Sleep(100);
                result = Query(collection, sql, values);
            }
            return result;
        }

        public static void SignedIn(string upn, string projectId)
        {
            HttpContext.Current = null;
            var settingsRead = Repos.CosmosDBService.Instance;
            RuntimeHelpers.RunClassConstructor(typeof(Helper.HistoryToDB).TypeHandle);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(System.IO.TextWriter.Null))
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("upn", upn), new Claim("ProjectId", projectId) }, "Cookies", "upn", "roles"))
            };
        }
    }

    // In-process tests as a signed-in user of a project of its own
    public abstract class SignedInTests : IDisposable
    {
        protected readonly string project = "proj-" + Guid.NewGuid().ToString("N");
        protected readonly string upn = Guid.NewGuid().ToString("N") + "@contoso.test";

        protected SignedInTests()
        {
            Cosmos.SignedIn(upn, project);
        }

        public void Dispose()
        {
            HttpContext.Current = null;
        }
    }
}
