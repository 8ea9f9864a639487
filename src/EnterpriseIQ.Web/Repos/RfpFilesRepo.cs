/*
 * Stores grounding-file and template records in the "RfpGroundingFiles" container. Add sets every
 * record's instanceId to "default", so the records share one partition and deletes pass that fixed
 * value. Add rejects a file whose id is null. Queries filter by docType and by the projectid of a
 * ProjectBaseDto created in the constructor, using an empty string when that projectid is null.
 * Each public method awaits Initialize first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Controllers;
using EnterpriseIQ.Web.Models;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Repos
{
    public class RfpFilesRepo
    {
        private CosmosDBService _db;
        private bool _containerConfirmed = false;
        /// <summary>
        /// Created in the constructor and not reassigned in this class; its projectid supplies the
        /// projectId filter for both queries.
        /// </summary>
        private ProjectBaseDto project;
        private string _containerId = "RfpGroundingFiles"; // Change to your container ID
        private string _partitionKey = "/instanceId";   // Change to your partition key path
        /// <summary>
        /// The single partition value written by Add and used by DeleteById.
        /// </summary>
        private string _standardPartitionKey = "default";   // Change to your partition key path
        public RfpFilesRepo()
        {
            _db = CosmosDBService.Instance; // Singleton instance
            project = new ProjectBaseDto();
        }
        public async Task Add(RfpGroundingFile file)
        {
            await Initialize();
            // Overwritten before the id check, so a file that is rejected has still had its
            // instanceId changed.
            file.instanceId = _standardPartitionKey;
            // Validate 'id' is present and matches the intended blob/document identifier
            if (file.id == null)
                throw new System.InvalidOperationException("File 'id' property must be set and match blob id used in storage");

            await _db.InsertDataAsync(_containerId, file);
        }
        public async Task DeleteById(string id)
        {
            await Initialize();
            var item = await GetById(id);
            // Deletes in the fixed "default" partition, matching the value Add assigns.
            await _db.DeleteDataByObjectIdAsync(_containerId, id, _standardPartitionKey);
        }

        public async Task<RfpGroundingFile> GetById(string id)
        {
            await Initialize();
            var result = await _db.GetDocumentByIdAsync<RfpGroundingFile>(_containerId, id);
            return result;
        }
        /// <summary>
        /// Uses item.instanceId as the partition value. An item read through GetById carries
        /// "default", which targets the same partition that Add writes to.
        /// </summary>
        public async Task UpdateTemplateById(string id, RfpGroundingFile item)
        {
            await Initialize();
            await _db.UpdateDataAsync(_containerId, id, item, item.instanceId);
        }
        public async Task<List<RfpGroundingFile>> GetAll(string docType)
        {
            await Initialize();
            // Update this query if your Cosmos DB has many documents per user (consider pagination)
            var query = "SELECT * FROM c where c.docType = @docType and c.projectId = @projectId";
            var parameters = new Dictionary<string, object>
            {
                { "docType", docType ?? string.Empty },
                { "projectId", project.projectid ?? string.Empty }
            };
            var results = await _db.ExecuteQueryAsync<RfpGroundingFile>(_containerId, query, parameters);
            return results;
        }
        public async Task<List<RfpGroundingFile>> GetAllTemplates()
        {
            await Initialize();
            // Update this query if your Cosmos DB has many documents per user (consider pagination)
            var query = "SELECT * FROM c where c.docType = 'Template' and c.projectId = @projectId";
            var parameters = new Dictionary<string, object> { { "projectId", project.projectid ?? string.Empty } };
            var results = await _db.ExecuteQueryAsync<RfpGroundingFile>(_containerId, query, parameters);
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
