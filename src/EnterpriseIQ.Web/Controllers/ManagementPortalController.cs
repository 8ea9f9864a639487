/*
 * Reports Azure cost per resource and prompt-history summaries as JSON for a portal page.
 * GetResourcesList gets a client-credentials token, lists the resources in the configured resource
 * group, and takes the first one as a managed application. It reads that application's managed
 * resource group and posts a Cost Management query grouped by resource for that group. When the
 * application lookup returns 404, it falls back to GetResourcesListAlternate, which runs the same
 * query against the configured resource group itself. Credentials and subscription settings are
 * read once into static fields shared by every request.
 */
using Cyvelio.KeyVault;
using EnterpriseIQ.Web.Helper;
using EnterpriseIQ.Web.Models;
using static EnterpriseIQ.Web.Models.RfpModels;
using Microsoft.Azure.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace EnterpriseIQ.Web.Controllers
{
    /// <summary>
    /// The attribute is given two role names and sits on the class, so it covers every action here,
    /// including the public token helpers.
    /// </summary>
    [CustomAuthorize("Root.Admin", "Root.PowerUser")]
    public class ManagementPortalController : Controller
    {
        /// <summary>
        /// MVC builds a new controller for each request, so each request gets its own HistoryToDB
        /// instance.
        /// </summary>
        private readonly HistoryToDB historyToDB;
        /// <summary>
        /// The static initializers run once, when the type is first used. If any secret lookup
        /// throws, the type initialization fails and the controller cannot be used for the life of
        /// the process.
        /// </summary>
        private static readonly KeyVaultService kVault = new KeyVaultService();
        private static readonly string clientId = kVault.GetSecret("idaClientId");
        private static readonly string tenantId = kVault.GetSecret("idaTenantId");
        private static readonly string clientSecret = kVault.GetSecret("idaSecret");
        private static readonly string resourceGroup = kVault.GetSecret("resourceGroup");
        private static readonly string subscriptionId = kVault.GetSecret("subscriptionId");
        /// <summary>
        /// Unlike the two login bases below, this value is not trimmed. Request paths are appended
        /// starting with "/", so the setting should have no trailing slash.
        /// </summary>
        private static readonly string managementUrl = ConfigurationManager.AppSettings["managementUrl"] ?? "https://management.azure.com";
        /// <summary>
        /// TrimEnd followed by "/" leaves exactly one trailing slash, whether the setting has none
        /// or several, so the tenant id can be appended directly.
        /// </summary>
        private static readonly string loginUrl = (ConfigurationManager.AppSettings["loginUrl"] ?? "https://login.microsoftonline.com").TrimEnd('/') + "/";
        private static readonly string loginWindowsUrl = (ConfigurationManager.AppSettings["loginWindowsUrl"] ?? "https://login.windows.net").TrimEnd('/') + "/";
        public ManagementPortalController()
        {
            historyToDB = new HistoryToDB();
        }
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public async Task<JsonResult> GetResourcesList(string timeframe)
        {
            var itemValue = new List<ManagementPortalDtoValue>();
            // The same token is used for the resource list, the application lookup and the cost
            // query.
            var token = await GetToken(tenantId, clientId, clientSecret, subscriptionId, resourceGroup);
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, string.Format(managementUrl + "/subscriptions/{0}/resourceGroups/{1}/resources?api-version=2021-04-01",subscriptionId, resourceGroup));
            request.Headers.Add("Authorization", "Bearer " + token);
            using (HttpResponseMessage response = await client.SendAsync(request))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string resourcesJson = await response.Content.ReadAsStringAsync();
                    JObject resources = JObject.Parse(resourcesJson);
                    // Only the first resource in the group is used. An empty or missing "value"
                    // array falls through to the error message at the end.
                    if(resources["value"]!=null && resources["value"].HasValues)
                    {
                        // The first resource's name is then looked up as a managed application in
                        // the same resource group.
                        var name= resources["value"][0]["name"].ToString();
                        var applicationClient = new HttpClient();
                        var applicationRequest = new HttpRequestMessage(HttpMethod.Get, string.Format(managementUrl + "/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Solutions/applications/{2}?api-version=2021-07-01", subscriptionId, resourceGroup, name));
                        applicationRequest.Headers.Add("Authorization", "Bearer " + token);
                        using (HttpResponseMessage applicationResponse = await applicationClient.SendAsync(applicationRequest))
                        {
                            // Any other status besides 200 and 404, or a 200 reply without
                            // "properties", also ends in the error message.
                            if (applicationResponse.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                string applicationJson = await applicationResponse.Content.ReadAsStringAsync();
                                JObject application = JObject.Parse(applicationJson);
                                if (application["properties"] != null && application["properties"].HasValues)
                                {
                                    // The id is a path, and its last segment is the group name.
                                    // For example, "/subscriptions/s/resourceGroups/rg1" splits to
                                    // a last element of "rg1"; an id ending in "/" would give an
                                    // empty name.
                                    var managedResourceGroupId = application["properties"]["managedResourceGroupId"].ToString();
                                    var managedResourceGroupIdParts = managedResourceGroupId.Split('/');
                                    var resourceGroupName = managedResourceGroupIdParts[managedResourceGroupIdParts.Length - 1];

                                    // Any exception in this block is dropped by the empty catch.
                                    // The rows added so far are then returned, so the caller may
                                    // get a partial or empty list instead of the error message.
                                    try
                                    {
                                        //For Classic deployments
                                        var classicToken = await GetClassicToken(tenantId, clientId, clientSecret);

                                        // The query is scoped to the managed resource group found
                                        // above, not the configured one.
                                        var costRequest = new HttpRequestMessage(HttpMethod.Post, string.Format(managementUrl + "/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.CostManagement/query?api-version=2021-10-01", subscriptionId, resourceGroupName));
                                        costRequest.Headers.Add("Authorization", "Bearer " + token);
                                        // The query sums PreTaxCost over the whole timeframe with
                                        // no time granularity. It is grouped by type, id and
                                        // location, so each returned row stands for one resource.
                                        var costQuery = @"
        {
            ""type"": ""Usage"",
            ""timeframe"": """ + timeframe + @""",
            ""dataset"": {
                ""granularity"": ""None"",
                ""aggregation"": {
                    ""totalCost"": {
                        ""name"": ""PreTaxCost"",
                        ""function"": ""Sum""
                    }
                },
                ""grouping"": [
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceType""
                    },
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceId""
                    },
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceLocation""
                    }
                ]
            }
        }";


                                        var content = new StringContent(costQuery, Encoding.UTF8, "application/json");
                                        costRequest.Content = content;
                                        // This reuses the HttpClient from the first resource-list
                                        // request.
                                        using (HttpResponseMessage costResponse = await client.SendAsync(costRequest))
                                        {
                                            if (costResponse.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                string costJson = await costResponse.Content.ReadAsStringAsync();
                                                CostManagement costResult = JsonConvert.DeserializeObject<CostManagement>(costJson);
                                                // An empty rows array adds nothing, and an empty
                                                // JSON array is returned.
                                                if (costResult != null && costResult.properties != null && costResult.properties.rows != null && costResult.properties.rows.Count() > 0)
                                                {
                                                    // The indexes assume the summed cost in column 0,
                                                    // followed by the three grouping dimensions in the
                                                    // order they were requested.
                                                    foreach (var item in costResult.properties.rows)
                                                    {
                                                        var costValue= new ManagementPortalDtoValue();
                                                        var cost = Convert.ToDouble(item[0]);
                                                        var resourceType = item[1].ToString();
                                                        var resourceId = item[2].ToString();
                                                        var location = item[3].ToString();
                                                        var resourceIdParts = resourceId.Split('/');
                                                        // The display name is the last segment of the
                                                        // resource id, so resources with the same name in
                                                        // different paths appear under one name.
                                                        var resourceName = resourceIdParts[resourceIdParts.Length - 1];
                                                        costValue.name = resourceName;
                                                        costValue.resourceType = resourceType;
                                                        costValue.location = location;
                                                        costValue.cost = cost;
                                                        itemValue.Add(costValue);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }

                                    // This is reached whenever the managed group was read, even if
                                    // the cost call failed or returned a non-OK status. In those
                                    // cases it returns an empty array, not the error message.
                                    return Json(itemValue.OrderByDescending(x => x.cost), JsonRequestBehavior.AllowGet);
                                }

                            }
                            else if (applicationResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                //For Multitenant Deployment
                                return await GetResourcesListAlternate(timeframe);
                            }

                        }
                    }
                }
            }
            // Reached when the resource list call is not OK or empty, or the application lookup
            // yields no usable properties.
            return Json(new { Message = "Unable to retrieve resources" }, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// This has no HttpGet attribute, unlike the other actions. It runs the same cost query
        /// against the configured resource group rather than a managed one. Here an exception
        /// returns the error message, but a non-OK reply still returns an empty list.
        /// </summary>
        public async Task<JsonResult> GetResourcesListAlternate(string timeframe)
        {
          var itemValue = new List<ManagementPortalDtoValue>();
                try
                {
                    // Token acquisition sits inside the try, so a failure there also yields the
                    // error message.
                    var token = await GetToken(tenantId, clientId, clientSecret, subscriptionId, resourceGroup);
                    var client = new HttpClient();
                    // The scope is the configured resource group from the key vault fields.
                    var request = new HttpRequestMessage(HttpMethod.Post, string.Format(managementUrl + "/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.CostManagement/query?api-version=2021-10-01", subscriptionId, resourceGroup));
                    request.Headers.Add("Authorization", "Bearer " + token);
                    var costQuery = @"
        {
            ""type"": ""Usage"",
            ""timeframe"": """ + timeframe + @""",
            ""dataset"": {
                ""granularity"": ""None"",
                ""aggregation"": {
                    ""totalCost"": {
                        ""name"": ""PreTaxCost"",
                        ""function"": ""Sum""
                    }
                },
                ""grouping"": [
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceType""
                    },
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceId""
                    },
                    {
                        ""type"": ""Dimension"",
                        ""name"": ""ResourceLocation""
                    }
                ]
            }
        }";


                    var content = new StringContent(costQuery, Encoding.UTF8, "application/json");
                    request.Content = content;
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            string costJson = await response.Content.ReadAsStringAsync();
                            // The cost is expected in column 0 and the grouping dimensions in
                            // columns 1 to 3, the same layout the primary path reads.
                            CostManagement costResult = JsonConvert.DeserializeObject<CostManagement>(costJson);
                            if (costResult != null && costResult.properties != null && costResult.properties.rows != null && costResult.properties.rows.Count() > 0)
                            {
                                foreach (var item in costResult.properties.rows)
                                {
                                    var costValue = new ManagementPortalDtoValue();
                                    var cost = Convert.ToDouble(item[0]);
                                    var resourceType = item[1].ToString();
                                    var resourceId = item[2].ToString();
                                    var location = item[3].ToString();
                                    var resourceIdParts = resourceId.Split('/');
                                    var resourceName = resourceIdParts[resourceIdParts.Length - 1];
                                    costValue.name = resourceName;
                                    costValue.resourceType = resourceType;
                                    costValue.location = location;
                                    costValue.cost = cost;
                                    itemValue.Add(costValue);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                    // The exception detail is not passed to the caller; only a fixed message is
                    // returned.
                    return Json(new { Message = "Unable to retrieve resources" }, JsonRequestBehavior.AllowGet);
                }
                // Sorting by cost descending matches the primary path, so the client sees the same
                // ordering from both routes.
                return Json(itemValue.OrderByDescending(x => x.cost), JsonRequestBehavior.AllowGet);

           

        }


        [HttpGet]
        public async Task<JsonResult> GetPromptsSummary()
        {

            try
            {
                var results = await historyToDB.GetAllDataFromCosmosDbAsync();
                return Json(results, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {

            }
            return Json(new { Message = "Unable to retrieve Prompt Summary" }, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public async Task<JsonResult> GetrfpPromptsSummary()
        {

            try
            {
                var results = await historyToDB.GetAllDataFromRFPCosmosDbAsync();
                return Json(results, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {

            }
            return Json(new { Message = "Unable to retrieve Prompt Summary" }, JsonRequestBehavior.AllowGet);

        }
        // Get a Scope token
        public async Task<string> GetToken(string tenantId, string clientId, string clientSecret, string subscriptionId, string resourceGroup)
        {
            // If Resource ID is pointed at a specific resource, it should
            // be in the form of https://SERVICE.azure.com/ (include "/" at end)
            string resourceId = "https://management.azure.com/";

            // loginUrl already ends in "/", so the tenant id follows it directly.
            string url = loginUrl + tenantId + "/oauth2/v2.0/token";
            var client = new HttpClient();
            var content = new FormUrlEncodedContent(new[]
            {
        new KeyValuePair<string, string>("grant_type", "client_credentials"),
        new KeyValuePair<string, string>("client_id", clientId),
        new KeyValuePair<string, string>("client_secret", clientSecret),
        // when using v2.0 to get Azure tokens, scope will be pointed to
        // a specific Azure resource Id and ALWAYS have to end in "/.default"
        new KeyValuePair<string, string>("scope", resourceId + ".default")
            });
            // The reply body is parsed whatever its status. The token comes from its access_token
            // field.
            HttpResponseMessage response = await client.PostAsync(url, content);
            string retVal = await response.Content.ReadAsStringAsync();
            dynamic results = JsonConvert.DeserializeObject(retVal);
            string token = results.access_token; // token will be returned as authorization header
            return token;
        }

        /// <summary>
        /// This uses the older token endpoint, which takes a "resource" parameter instead of a v2.0
        /// scope. The tenant id is appended to loginWindowsUrl, which ends in "/".
        /// </summary>
        public async Task<string> GetClassicToken(string tenantId, string clientId, string clientSecret)
        {
            // This value is sent as the resource form field without a trailing slash, unlike the
            // scope base in GetToken.
            string resourceId = "https://management.core.windows.net";

            string url = loginWindowsUrl + tenantId + "/oauth2/token";
            var client = new HttpClient();
            var content = new FormUrlEncodedContent(new[]
            {
        new KeyValuePair<string, string>("grant_type", "client_credentials"),
        new KeyValuePair<string, string>("client_id", clientId),
        new KeyValuePair<string, string>("client_secret", clientSecret),
        new KeyValuePair<string, string>("resource", resourceId)
            });
            HttpResponseMessage response = await client.PostAsync(url, content);
            string retVal = await response.Content.ReadAsStringAsync();
            dynamic results = JsonConvert.DeserializeObject(retVal);
            string token = results.access_token; // token will be returned as authorization header
            return token;
        }
    }
}
