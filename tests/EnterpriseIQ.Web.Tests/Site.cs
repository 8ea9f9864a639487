using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// the tests share the started site and its stores (logs, counts), so they run one at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EnterpriseIQ.Web.Tests
{
    // A browser-like client of the started site (http://127.0.0.1:8080), with its own cookie jar
    public class Site : IDisposable
    {
        public const string Address = "http://127.0.0.1:8080";
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Client;

        public Site()
        {
            Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(Address) };
        }

        public static string Field(string html, string name)
        {
            var match = Regex.Match(html, "name=\"" + name + "\" value=\"([^\"]*)\"");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        // Signs in through the sign-in stand-in; answers the site's response to the posted token
        public async Task<HttpResponseMessage> SignIn(string upn, string redirectUrl = "/")
        {
            var challenge = await Client.GetAsync("/Account/SignIn?redirectUrl=" + Uri.EscapeDataString(redirectUrl));
            var page = await Client.GetStringAsync(challenge.Headers.Location + "&login_hint=" + Uri.EscapeDataString(upn));
            return await Client.PostAsync("/signin-oidc", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "id_token", Field(page, "id_token") },
                { "state", Field(page, "state") }
            }));
        }

        public async Task<JToken> GetJson(string path)
        {
            return JToken.Parse(await Client.GetStringAsync(path));
        }

        public async Task<JToken> PostJson(string path, object body)
        {
            var response = await Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}
