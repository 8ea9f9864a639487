/*
 * Reads and writes project documents in the "Projects" container and decides which projects a user
 * may see. Every public method first awaits Initialize, which asks the shared CosmosDBService to
 * create the container once per repo instance. GetProjects loads all projects and returns them
 * unfiltered for a Root.Admin role. Otherwise it keeps only projects whose projectid appears in
 * UserRoles assignment documents that name the user, either directly or in a group member list.
 * GetProjectsForUser instead returns every project, with isSelected marking the projects assigned
 * to a single user or group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Controllers;
using EnterpriseIQ.Web.Models;

namespace EnterpriseIQ.Web.Repos
{
    public class ProjectsRepo
    {
        private CosmosDBService _db;
        /// <summary>
        /// Set only after CreateContainerAsync completes, so a failed creation is retried on the
        /// next call. The flag belongs to this instance, so each new repo repeats the check once.
        /// </summary>
        private bool _containerConfirmed = false;
        private string _containerId = "Projects"; // Change to your container ID
        /// <summary>
        /// Edit and DeleteById pass the document's projectid as the partition value that matches
        /// this path.
        /// </summary>
        private string _partitionKey = "/projectid";   // Change to your partition key path
        public ProjectsRepo()
        {
            _db = CosmosDBService.Instance; // Singleton instance
           
        }
        public async Task Add(ProjectDto dto)
        {
            await Initialize();
            // Only a null id is replaced with a new GUID string; an empty id is kept as it is.
            if (dto.id == null)
                dto.id = System.Guid.NewGuid().ToString();
            await _db.InsertDataAsync(_containerId, dto);
        }
        public async Task Edit(ProjectDto dto)
        {
            await Initialize();
            // Gives the update call a non-null id, and passes projectid as the partition value.
            if (dto.id == null)
                dto.id = System.Guid.NewGuid().ToString();

            await _db.UpdateDataAsync(_containerId, dto.id, dto, dto.projectid);
        }

        public async Task DeleteById(string id)
        {
            await Initialize();
            // Reads the document first to learn its projectid partition value. If GetById returns
            // null, the next line throws NullReferenceException.
            var item = await GetById(id);
             await _db.DeleteDataByObjectIdAsync(_containerId, id, item.projectid);
        }

        public async Task<ProjectDto> GetById(string id)
        {
            await Initialize();
            var result = await _db.GetDocumentByIdAsync<ProjectDto>(_containerId, id);
            return result;
        }
        /// <summary>
        /// Assignment documents live here. They are read as SaveAssignmentRequest in GetProjects
        /// and as dynamic in GetProjectsForUser. Initialize only creates the Projects container,
        /// not this one.
        /// </summary>
        private static string CollectionId = "UserRoles"; // Change to your container ID
        /// <summary>
        /// Both queries read entire containers and do all filtering in memory. The Root.Admin check
        /// is exact and case-sensitive, and a null userRoles makes Any throw ArgumentNullException.
        /// </summary>
        public async Task<List<ProjectDto>> GetProjects(string upn, List<string> userRoles)
        {
            await Initialize();
            // Base query to fetch all projects
            var query = $"SELECT * FROM c";

            // Define query parameters (empty in this case)
            var parameters = new Dictionary<string, object>();

            // Execute the query using the CosmosDBService
            var results = await _db.ExecuteQueryAsync<ProjectDto>(_containerId, query, parameters);
            // Admins see every project
            if (userRoles.Any(x => x.Equals("Root.Admin")))
            {
                return results; // Return all results for admins
            }

            string assignmentsQuery = "SELECT * FROM c";
            var assignments = await _db.ExecuteQueryAsync<SaveAssignmentRequest>(CollectionId, assignmentsQuery, new Dictionary<string, object>());

            // Matches the user by the document's upn or by any groupUsersList entry's
            // userPrincipalName, comparing ordinally and ignoring case.
            var userAssignments = assignments
                .Where(doc =>
                    string.Equals(doc.upn, upn, System.StringComparison.OrdinalIgnoreCase) ||
                    (doc.groupUsersList != null &&
                     doc.groupUsersList.Any(u =>
                         string.Equals(u.userPrincipalName, upn, System.StringComparison.OrdinalIgnoreCase)))
                )
                .ToList();

            // Gather assignedProjectIds from this user's assignments
            var assignedProjectIds = userAssignments
                .Where(d => d.assignedProjectIds != null)
                .SelectMany(d => d.assignedProjectIds)
                .Distinct()
                .ToList();

            // A user with no assignments, or with assignments that list no ids, gets an empty list
            // rather than null.
            if (!assignedProjectIds.Any())
                return new List<ProjectDto>();


            // Contains compares case-sensitively, and projects with a null or empty projectid
            // never match. Example: assigned ids [p1, p2] with projects p1 and p3 returns only p1.
            var projects = results
                   .Where(p => !string.IsNullOrEmpty(p.projectid) && assignedProjectIds.Contains(p.projectid))
                   .ToList();

            return projects;
        }

        /// <summary>
        /// Chooses the lookup key by principalType: "User" uses userPrincipalName and "Group" uses
        /// principalDisplayName. Any other type leaves it as an empty string.
        /// </summary>
        public async Task<List<ProjectDto>> GetProjectsForUser(UsersAndGroupsDtoValue usersAndGroupsDtoValue)
        {
            List<ProjectDto> allProjects = new List<ProjectDto>();
            try
            {
                await Initialize();
                // Used json rather than model so as not to create a new model for this column.
                // DOM changes prefered for this work.
                string upn = string.Empty;
               
                if(usersAndGroupsDtoValue.principalType == "User")
                {
                    upn = usersAndGroupsDtoValue.userPrincipalName;
                }
                if (usersAndGroupsDtoValue.principalType == "Group")
                {
                    upn = usersAndGroupsDtoValue.principalDisplayName;
                }
                string query = $"SELECT * FROM c";

                // Define query parameters (empty in this case)
                var parameters = new Dictionary<string, object>();
                // Execute the query using the CosmosDBService
                allProjects = await _db.ExecuteQueryAsync<ProjectDto>(_containerId, query, parameters);

                // Only documents whose upn equals the key exactly and that define
                // assignedProjectIds are returned.
                var fullQuery = "SELECT * FROM c WHERE c.upn = @upn AND IS_DEFINED(c.assignedProjectIds)";
                var parameterModel = new Dictionary<string, object> { { "upn", upn } };

                var results = await _db.ExecuteQueryAsync<dynamic>(CollectionId, fullQuery, parameterModel);
                // Only the first matching document's ids are used. A null at any step of the chain
                // yields an empty list.
                var assignedProjectIds = results?.FirstOrDefault()?.assignedProjectIds?.ToObject<List<string>>() ?? new List<string>();
                // With no assigned ids, the projects are returned with isSelected left as it was
                // read from storage.
                if (assignedProjectIds != null && assignedProjectIds.Count > 0)
                {
                    foreach (var item in allProjects)
                    {
                        // Sets isSelected to true or false on every project, based on whether its
                        // projectid is assigned.
                        item.isSelected = assignedProjectIds.Contains(item.projectid);
                    }

                    // User has at least one allowed project — proceed
                }

            }
            catch (System.Exception ex)
            {
                // Rethrows the same exception, keeping its original stack trace.
                throw;
            }

            return allProjects;
        }
        /// <summary>
        /// Called at the top of every public method so the Projects container exists before any
        /// read or write.
        /// </summary>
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
