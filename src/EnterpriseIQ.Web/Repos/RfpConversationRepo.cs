/*
 * Stores RFP conversation responses in the "RfpConversations" container, partitioned by upn. Each
 * public method awaits Initialize first, which creates the container once per repo instance.
 * Deletes look the document up to find its upn partition value, and GetAllForUser returns only ids
 * and names for one user.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Controllers;
using EnterpriseIQ.Web.Models;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Repos
{
    public class RfpConversationRepo
    {
        private CosmosDBService _db;
        private bool _containerConfirmed = false;
        private string _containerId = "RfpConversations"; // Change to your container ID
        private string _partitionKey = "/upn";   // Change to your partition key path
        public RfpConversationRepo()
        {
            _db = CosmosDBService.Instance; // Singleton instance
          
        }
        public async Task Add(RfpResponse rfp)
        {
            await Initialize();
            // Only a null id gets a new GUID; a set id is inserted as given.
            if (rfp.id == null)
                rfp.id = System.Guid.NewGuid().ToString();
            await _db.InsertDataAsync(_containerId, rfp);
        }

        public async Task DeleteById(string id)
        {
            await Initialize();
            // The document is fetched only to get its upn partition value. If GetById returns
            // null, reading item.upn throws NullReferenceException.
            var item = await GetById(id);
            await _db.DeleteDataByObjectIdAsync(_containerId, id, item.upn);
        }

        public async Task<RfpResponse> GetById(string id)
        {
            await Initialize();
            var result = await _db.GetDocumentByIdAsync<RfpResponse>(_containerId, id);
            return result;
        }
        public async Task<List<RfpResponseSummary>> GetAllForUser(string upn)
        {
            await Initialize();
            // Update this query if your Cosmos DB has many documents per user (consider pagination)
            var query = "SELECT c.id, c.name FROM c WHERE c.upn = @upn";
            var parameters = new Dictionary<string, object> { { "upn", upn } };
            var results = await _db.ExecuteQueryAsync<RfpResponseSummary>(_containerId, query, parameters);
            return results;
        }
        private async Task Initialize()
        {
            if (!_containerConfirmed)
            {
                await _db.CreateContainerAsync(_containerId, _partitionKey);

                _containerConfirmed = true;
            }

        }
    }
}
