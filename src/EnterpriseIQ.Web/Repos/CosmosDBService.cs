/*
 * Wraps one Cosmos DB document client, built once per process from the secrets endpointUrl, dbkey
 * and databaseId, for creating containers and for inserting, replacing, deleting and querying
 * documents in that one database. Every read goes through ExecuteQueryAsync, which pages through a
 * parameterised SQL query across all partitions and converts each JSON item to the caller's type.
 * Replace and delete need both the document id and its partition key value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvelio.KeyVault;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Microsoft.Azure.Documents.Linq;
using Newtonsoft.Json.Linq;

namespace EnterpriseIQ.Web.Repos
{
    public class CosmosDBService
    {
        /// <summary>
        /// Lazy builds the instance on first use of Instance and does so only once even under
        /// concurrent calls, so the secrets are read and the client is built a single time.
        /// </summary>
        private static readonly Lazy<CosmosDBService> instance = new Lazy<CosmosDBService>(() => new CosmosDBService());
        public static CosmosDBService Instance => instance.Value;

        private readonly DocumentClient client;
        private readonly string databaseId;

        private CosmosDBService()
        {
            var kVault = new KeyVaultService();
            client = new DocumentClient(new Uri(kVault.GetSecret("endpointUrl")), kVault.GetSecret("dbkey"));
            databaseId = kVault.GetSecret("databaseId");
        }

        private Uri CollectionUri(string containerId) => UriFactory.CreateDocumentCollectionUri(databaseId, containerId);

        public async Task CreateContainerAsync(string containerId, string partitionKeyPath)
        {
            // The database must exist first because the collection is created under its URI;
            // neither call changes one that already exists.
            await client.CreateDatabaseIfNotExistsAsync(new Database { Id = databaseId });
            var collection = new DocumentCollection { Id = containerId };
            collection.PartitionKey.Paths.Add(partitionKeyPath);
            await client.CreateDocumentCollectionIfNotExistsAsync(UriFactory.CreateDatabaseUri(databaseId), collection);
        }

        public async Task InsertDataAsync<T>(string containerId, T data)
        {
            await client.CreateDocumentAsync(CollectionUri(containerId), data);
        }

        public async Task UpdateDataAsync<T>(string containerId, string id, T data, string partitionKey)
        {
            await client.ReplaceDocumentAsync(UriFactory.CreateDocumentUri(databaseId, containerId, id), data,
                new RequestOptions { PartitionKey = new PartitionKey(partitionKey) });
        }

        public async Task DeleteDataByObjectIdAsync(string containerId, string id, string partitionKey)
        {
            await client.DeleteDocumentAsync(UriFactory.CreateDocumentUri(databaseId, containerId, id),
                new RequestOptions { PartitionKey = new PartitionKey(partitionKey) });
        }

        public async Task<T> GetDocumentByIdAsync<T>(string containerId, string id)
        {
            // This runs a query on id rather than a point read because no partition key is given
            // here; if several partitions hold the same id, the first item the feed yields is
            // returned, and default when none match.
            var results = await ExecuteQueryAsync<T>(containerId, "SELECT * FROM c WHERE c.id = @id", new Dictionary<string, object> { { "id", id } });
            return results.FirstOrDefault();
        }

        public async Task<List<T>> ExecuteQueryAsync<T>(string containerId, string query, Dictionary<string, object> parameters)
        {
            // Each dictionary key gets an @ prefix, so the query text must name the parameter as
            // @key; for example, key id binds @id.
            var spec = new SqlQuerySpec(query, new SqlParameterCollection(parameters.Select(p => new SqlParameter("@" + p.Key, p.Value))));
            var documentQuery = client.CreateDocumentQuery<JObject>(CollectionUri(containerId), spec,
                new FeedOptions { EnableCrossPartitionQuery = true }).AsDocumentQuery();
            var results = new List<T>();
            while (documentQuery.HasMoreResults)
            {
                // read as JSON, so that T = dynamic still gets JArray members (ToObject<List<string>>())
                var page = await documentQuery.ExecuteNextAsync<JObject>();
                // With T as object the JObject itself is kept, and any other T is deserialized
                // from it.
                results.AddRange(page.Select(item => typeof(T) == typeof(object) ? (T)(object)item : item.ToObject<T>()));
            }
            return results;
        }
    }
}
