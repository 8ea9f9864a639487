/*
 * Lets administrators search directory users, list who holds this application's roles, and keep
 * role and project-assignment records in the Cosmos DB collection "UserRoles", whose partition key
 * value comes from upn. Directory reads go to Microsoft Graph with an app-only token from
 * GenerateAccessToken, which each Graph path fetches first. GetAllUsersAndGroups also resolves the
 * application's service principal before it lists role assignments. Search and
 * GetAllUsersAndGroups wrap their work in ConsoleCapture.StartCapture and StopCapture, then pass
 * the captured text to HistoryToDB.SaveLogs under the current user's name. Endpoints and
 * credentials are static and are read from KeyVaultService when the type is first used.
 */
using EnterpriseIQ.Web.Helper;
using EnterpriseIQ.Web.Models;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Microsoft.Azure.Documents.Linq;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.WebSockets;
using Cyvelio.KeyVault;
namespace EnterpriseIQ.Web.Controllers
{
    /// <summary>
    /// The attribute with "Root.Admin" applies to every action of this controller.
    /// </summary>
    [CustomAuthorize("Root.Admin")]
    public class UserManagementController : Controller
    {
        /// <summary>
        /// Static initializers run once per app domain in declaration order, so kVault must exist
        /// before the secrets below are read. A failing lookup surfaces as a type initialization
        /// error on first use of the controller.
        /// </summary>
        private static KeyVaultService kVault = new KeyVaultService();
        static string EndpointUrl = kVault.GetSecret("endpointUrl");
        static string PrimaryKey = kVault.GetSecret("dbkey");
        private DocumentClient client;
        static string DatabaseId = kVault.GetSecret("databaseId");
        static string CollectionId = "UserRoles";
        private HistoryToDB historyToDB;

        static string tenantId = kVault.GetSecret("idaTenantId");
        static string clientId = kVault.GetSecret("idaClientId");
        static string clientSecret = kVault.GetSecret("idaSecret");
        /// <summary>
        /// Each URL falls back to the public endpoint when the app setting is absent.
        /// </summary>
        static string graphUrl = ConfigurationManager.AppSettings["graphUrl"] ?? "https://graph.microsoft.com";
        static string loginUrl = ConfigurationManager.AppSettings["loginUrl"] ?? "https://login.microsoftonline.com";

        public UserManagementController()
        {
            // MVC creates one controller per request, so each request gets its own DocumentClient.
            client = new DocumentClient(new Uri(EndpointUrl), PrimaryKey);
            historyToDB = new HistoryToDB();
        }
        // GET: UserManagement
        public ActionResult Index()
        {
            return RedirectToAction("Index", "Home");
        }

        [HttpPost]
        public async Task<JsonResult> SearchUser([Microsoft.AspNetCore.Mvc.FromBody] SearchRequest request)
        {
            // When a search fails, Search returns a new, empty UserList, so value is null and data
            // goes out as null.
            var users = await Search(request.txt);
            return this.CustomJson(new { data = users.value }, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [ActionName("Users")]
        public async Task<JsonResult> GetUsers()
        {
            List<UserDto> users = new List<UserDto>();
            // Reads the whole collection page by page: each ExecuteNextAsync returns one page, and
            // HasMoreResults turns false after the last one, so every role document is held in
            // memory before the reply.
            Uri collectionUri = UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId);
            var query = client.CreateDocumentQuery<UserDto>(collectionUri).AsDocumentQuery();
            while (query.HasMoreResults)
            {
                var response = await query.ExecuteNextAsync<UserDto>();
                users.AddRange(response);
            }

            return this.CustomJson(new { data = users }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public async Task<JsonResult> AssignRole([Microsoft.AspNetCore.Mvc.FromBody] UserDto request)
        {
            // AssignUserRole creates a new document, so a request whose id already exists in that
            // partition fails and the reply is success = false.
            var assignedUser = await AssignUserRole(request);
            return Json(new { success = assignedUser });
        }

        [HttpPost]
        public async Task<JsonResult> UpdateRole([Microsoft.AspNetCore.Mvc.FromBody] UserDto request)
        {
            try
            {
                // Both id and upn must match the stored record. If no document matches, the read
                // throws and the error is reported before any replace happens.
                var partitionKey = new PartitionKey(request.upn);

                var documentUri = UriFactory.CreateDocumentUri(DatabaseId, CollectionId, request.id);

                var response = await client.ReadDocumentAsync(documentUri, new RequestOptions { PartitionKey = partitionKey });

                // The request body replaces the stored document as a whole, so any field the
                // client leaves out is not kept.
                await client.ReplaceDocumentAsync(documentUri, request);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error updating user role: " + ex.Message });
            }
            return Json(new { success = true, message = "User role updated successfully" });
        }

        [HttpPost]
        [ActionName("ProjectAssignments")]
        public async Task<JsonResult> SaveAssignment([Microsoft.AspNetCore.Mvc.FromBody] SaveAssignmentRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.principalId))
            {
                return Json(new
                {
                    success = false,
                    message = "Invalid request."
                });
            }

            // default behaviour for now: id == principalId
            request.id = request.id ?? request.principalId;

            // Ids are unique only within a partition, so the same id saved under a different upn
            // becomes a separate document.
            var partitionKey = new PartitionKey(request.upn);

            // Only these fields are written, and modifiedDate is stamped in UTC. Because an upsert
            // replaces an existing document whole, any other properties stored under this id are
            // dropped.
            var doc = new
            {
                id = request.id,
                principalId = request.principalId,
                principalType = request.principalType,
                upn = request.upn,
                assignedProjectIds = request.assignedProjectIds,
                groupUsersList = request.groupUsersList,
                modifiedDate = DateTime.UtcNow
            };

            try
            {
                // The upsert inserts when no document with this id exists in the partition and
                // overwrites it otherwise, so saving twice is not a conflict.
                await client.UpsertDocumentAsync(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                    doc,
                    new RequestOptions { PartitionKey = partitionKey });

                return Json(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        [HttpPost]
        public async Task<JsonResult> DeleteUser([Microsoft.AspNetCore.Mvc.FromBody] UserDto request)
        {
            try
            {
                // Deletion needs both the id and the upn partition value. A pair that matches
                // nothing throws and is reported as success = false with the error text.
                var partitionKey = new PartitionKey(request.upn);

                var documentUri = UriFactory.CreateDocumentUri(DatabaseId, CollectionId, request.id);
                await client.DeleteDocumentAsync(documentUri, new RequestOptions { PartitionKey = partitionKey });

                return Json(new { success = true, message = "User deleted successfully" });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error deleting user: " + ex.Message });
            }
        }

        /// <summary>
        /// Looks up this application's service principal in Graph by filtering on appId equal to
        /// clientId. GetAllUsersAndGroups takes its first entry for the principal's object id and
        /// its appRoles.
        /// </summary>
        public async Task<EnterpriseAppObjectDto> GetEnterpriseApplicationObject(string token)
        {
            var options = new RestClientOptions(graphUrl)
            {
                MaxTimeout = -1,
            };

            var client = new RestClient(options);
            var request = new RestRequest($"/v1.0/servicePrincipals?$filter=appId eq '" + clientId + "'", Method.Get);

            request.AddHeader("Authorization", $"Bearer {token}");

            RestResponse response = await client.ExecuteAsync(request);

            EnterpriseAppObjectDto result = JsonConvert.DeserializeObject<EnterpriseAppObjectDto>(response.Content);

            return result;
        }

        /// <summary>
        /// Builds the list of principals assigned to this application's roles. One Graph call lists
        /// appRoleAssignedTo, then each group is expanded into its members and each user gets its
        /// userPrincipalName. Returns null when no assignment came back.
        /// </summary>
        public async Task<JsonResult> GetAllUsersAndGroups()
        {
            UsersAndGroupsDto usersAndGroups = new UsersAndGroupsDto();
            // These two calls run outside the try below, so their exceptions reach the caller
            // instead of being captured and logged.
            var token = await GenerateAccessToken();
            var entAppObject = await GetEnterpriseApplicationObject(token);

            try
            {
                // Every path below, including the catch, calls StopCapture and hands the captured
                // text to SaveLogs.
                ConsoleCapture.StartCapture();
                Console.WriteLine("Started Getting Users & Groups");

                if (!string.IsNullOrEmpty(token))
                {
                    var options = new RestClientOptions(graphUrl)
                    {
                        Timeout = TimeSpan.FromSeconds(20),
                    };

                    var client = new RestClient(options);
                    //add service principle application id
                    var query = $"v1.0/servicePrincipals/" + entAppObject.value[0].id + "/appRoleAssignedTo";
                    var request = new RestRequest(query, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");

                    var data = await client.ExecuteAsync(request);

                    if (data.IsSuccessful)
                    {
                        //Get the userlist
                        usersAndGroups = JsonConvert.DeserializeObject<UsersAndGroupsDto>(data.Content);
                        Console.WriteLine("Finished Getting Users & Groups");
                        var logs = ConsoleCapture.StopCapture();
                        historyToDB.SaveLogs(base.User.Identity.Name, logs, "GetAllUsersAndGroups");
                    }
                    else
                    {
                        Console.WriteLine("Something went wrong Getting Users & Groups");
                        var logs = ConsoleCapture.StopCapture();
                        historyToDB.SaveLogs(base.User.Identity.Name, logs, "GetAllUsersAndGroups");
                    }
                }
                else
                {
                    Console.WriteLine("Something went wrong Getting Users & Groups");
                    var logs = ConsoleCapture.StopCapture();
                    historyToDB.SaveLogs(base.User.Identity.Name, logs, "GetAllUsersAndGroups");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Something went wrong while processing indexing " + ex.Message);
                var logs = ConsoleCapture.StopCapture();
                historyToDB.SaveLogs(base.User.Identity.Name, logs, "RefreshIndexing");
            }

            // The ?. makes a null value list count as empty, so enrichment runs only when at least
            // one assignment exists.
            if (usersAndGroups != null && usersAndGroups.value?.Count > 0)
            {
                // Create lookup dictionary: role.id -> role.value
                var roleLookup = entAppObject.value[0].appRoles.ToDictionary(x => x.id, x => x.value);

                // Filter users to only include those with roles in the app
                usersAndGroups.value = usersAndGroups.value
                .Where(ug => roleLookup.ContainsKey(ug.appRoleId))
                .Select(ug =>
                {
                    ug.appRoleName = roleLookup[ug.appRoleId];
                    return ug;
                })
                .ToList();

                // The Graph calls run one after another, so the time taken grows with the number
                // of assignments. principalType values other than "Group" and "User" are left
                // unchanged.
                foreach (var g in usersAndGroups.value)
                {
                    if (g.principalType == "Group")
                    {
                        var groupResults = await GetAllUsersForGroup(g, token);
                        // groupUsersList stays unset when the group returned no members or the
                        // call failed.
                        if (groupResults != null && groupResults.value?.Count > 0)
                        {
                            g.groupUsersList = groupResults.value;
                        }
                    }
                    else if (g.principalType == "User")
                    {
                        var results = await GetUserProfile(g, token);
                        if (results != null)
                        {
                            g.userPrincipalName = results.userPrincipalName;
                        }
                    }
                }

                return this.CustomJson(new { data = usersAndGroups.value }, JsonRequestBehavior.AllowGet);
            }

            return null;
        }

        /// <summary>
        /// Fetches /v1.0/users/{principalId}; the caller copies only userPrincipalName from the
        /// result.
        /// </summary>
        private async Task<UserPrincipalDto> GetUserProfile(UsersAndGroupsDtoValue g, string token)
        {
            var options = new RestClientOptions(graphUrl)
            {
                MaxTimeout = -1,
            };

            var client = new RestClient(options);
            var request = new RestRequest($"/v1.0/users/{g.principalId}", Method.Get);

            request.AddHeader("Authorization", $"Bearer {token}");

            RestResponse response = await client.ExecuteAsync(request);

            UserPrincipalDto result = JsonConvert.DeserializeObject<UserPrincipalDto>(response.Content);

            return result;
        }

        /// <summary>
        /// Lists a group's direct members and selects only id, displayName and userPrincipalName.
        /// </summary>
        private async Task<UsersByGroupDto> GetAllUsersForGroup(UsersAndGroupsDtoValue g, string token)
        {
            var options = new RestClientOptions(graphUrl)
            {
                MaxTimeout = -1,
            };

            var client = new RestClient(options);
            var request = new RestRequest($"/v1.0/groups/{g.principalId}/members?$select=id,displayName,userPrincipalName", Method.Get);

            request.AddHeader("Authorization", $"Bearer {token}");

            RestResponse response = await client.ExecuteAsync(request);

            UsersByGroupDto result = JsonConvert.DeserializeObject<UsersByGroupDto>(response.Content);

            return result;
        }

        /// <summary>
        /// Finds users whose displayName or userPrincipalName starts with txt. Every failure path
        /// returns the empty list created first, and each outcome saves its captured console text.
        /// </summary>
        public async Task<UserList> Search(string txt)
        {
            //Reset to an empty list so if no user found, would return an empty object
            var userList = new UserList();
            try
            {
                ConsoleCapture.StartCapture();
                Console.WriteLine("Started Searching User...");
                //Generate new token
                var token = await GenerateAccessToken();

                if (!string.IsNullOrEmpty(token))
                {
                    var options = new RestClientOptions(graphUrl)
                    {
                        Timeout = TimeSpan.FromSeconds(20),
                    };

                    // Doubling single quotes is the OData escape inside a string literal, so
                    // O'Brien becomes O''Brien and cannot close the literal early. A null txt
                    // becomes an empty string.
                    string cleanedTxt = (txt ?? string.Empty).Replace("'", "''");

                    var client = new RestClient(options);
                    var query = $"/v1.0/users?$filter=startswith(displayName,\'{cleanedTxt}\') or startswith(userPrincipalName,\'{cleanedTxt}\')";
                    var request = new RestRequest(query, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");

                    var data = await client.ExecuteAsync(request);
                    if (data.IsSuccessful)
                    {
                        //Get the userlist
                        userList = JsonConvert.DeserializeObject<UserList>(data.Content);
                        Console.WriteLine("Finished Searhing User, Successfully");
                        var logs = ConsoleCapture.StopCapture();
                        historyToDB.SaveLogs(base.User.Identity.Name, logs, "RefreshIndexing");
                        return userList;
                    }
                    else
                    {
                        Console.WriteLine("Something went wrong Searching User");
                        var logs = ConsoleCapture.StopCapture();
                        historyToDB.SaveLogs(base.User.Identity.Name, logs, "SearchingUsers");
                        return userList;
                    }
                }
                else
                {
                    Console.WriteLine("Something went wrong Searching User");
                    var logs = ConsoleCapture.StopCapture();
                    historyToDB.SaveLogs(base.User.Identity.Name, logs, "SearchingUsers");
                    return userList;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Something went wrong while processing indexing " + ex.Message);
                var logs = ConsoleCapture.StopCapture();
                historyToDB.SaveLogs(base.User.Identity.Name, logs, "RefreshIndexing");
            }

            return userList;
        }

        /// <summary>
        /// Obtains an app-only Graph token with the OAuth 2.0 client credentials grant at the
        /// tenant's token endpoint, sending the client id, secret and Graph resource as form
        /// fields. A non-success reply yields an empty string, which callers treat as no token.
        /// </summary>
        private async Task<string> GenerateAccessToken()
        {
            try
            {
                var options = new RestClientOptions(loginUrl)
                {
                    Timeout = TimeSpan.FromSeconds(20),
                };
                var client = new RestClient(options);

                var request = new RestRequest($"/{tenantId}/oauth2/token", Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("client_id", clientId);
                request.AddParameter("client_secret", clientSecret);
                request.AddParameter("Resource", "https://graph.microsoft.com/");

                var data = await client.ExecuteAsync(request);
                if (data.IsSuccessful)
                {
                    var json = data.Content;
                    //store the access token
                    var item = JObject.Parse(json);
                    // access_token is the bearer string that callers put in the Authorization
                    // header.
                    var authToken = item["access_token"].ToString();

                    return authToken;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Creates the document as given. Any error, including a conflict on an existing id, is
        /// written to the console and reported as false.
        /// </summary>
        private async Task<bool> AssignUserRole(UserDto data)
        {
            try
            {
                await client.CreateDocumentAsync(
                                        UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                                        data
                                    );
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return false;
            }
        }
    }

    public class UserList
    {
        [JsonProperty("@odata.context")]
        public string odatacontext { get; set; }
        public List<Value> value { get; set; }
    }

    public class Value
    {
        public List<object> businessPhones { get; set; }
        public string displayName { get; set; }
        public object givenName { get; set; }
        public object jobTitle { get; set; }
        public object mail { get; set; }
        public object mobilePhone { get; set; }
        public object officeLocation { get; set; }
        public string preferredLanguage { get; set; }
        public object surname { get; set; }
        public string userPrincipalName { get; set; }
        public string id { get; set; }
    }
    public class SearchRequest
    {
        public string txt { get; set; }
    }

    public class AssignRoleRequest
    {
        public string id { get; set; }
        public string userPrincipalName { get; set; }
        public string role { get; set; }
    }

    /// <summary>
    /// Shape of the appRoleAssignedTo response read by GetAllUsersAndGroups.
    /// </summary>
    public class UsersAndGroupsDto
    {
        [JsonProperty("@odata.context")]
        public string odatacontext { get; set; }
        public List<UsersAndGroupsDtoValue> value { get; set; }
    }

    /// <summary>
    /// One role assignment. GetAllUsersAndGroups fills appRoleName, userPrincipalName and
    /// groupUsersList after deserialization.
    /// </summary>
    public class UsersAndGroupsDtoValue
    {
        public string id { get; set; }
        public object deletedDateTime { get; set; }
        public string appRoleId { get; set; }
        public string appRoleName { get; set; }
        public DateTime createdDateTime { get; set; }
        public string principalDisplayName { get; set; }

        public string userPrincipalName { get; set; }
        public string principalId { get; set; }
        public string principalType { get; set; }
        public string resourceDisplayName { get; set; }
        public string resourceId { get; set; }
        public List<UsersByGroupDtoValue> groupUsersList { get; set; }
    }
}
