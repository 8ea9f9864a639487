/*
 * Signs in through Site and reads the cost lists as JSON. Each row is reduced to its name and cost
 * to check which resources appear, and in what order, for each timeframe and role.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EnterpriseIQ.Web.Tests
{
    public class CostTests
    {
        private static (string name, double cost)[] Costs(JToken json)
        {
            // Keeps the order the site returned, since the tests check that order.
            return json.Select(r => ((string)r["name"], (double)r["cost"])).ToArray();
        }

        [Fact]
        public async Task ManagedGroupCostsAreSummedHighestFirst()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                var monthToDate = Costs(await site.GetJson("/ManagementPortal/GetResourcesList?timeframe=MonthToDate"));
                var lastMonth = Costs(await site.GetJson("/ManagementPortal/GetResourcesList?timeframe=TheLastMonth"));
                // Names are sorted before comparing, so this checks only which three resources
                // appear.
                Assert.Equal(new[] { "eiq-cosmos", "eiq-search", "eiq-web" }, monthToDate.Select(c => c.name).OrderBy(n => n));
                // The list must equal its own descending sort, so costs arrive highest first;
                // equal costs would still pass.
                Assert.Equal(monthToDate.Select(c => c.cost).OrderByDescending(c => c), monthToDate.Select(c => c.cost));
                Assert.Equal(lastMonth.Select(c => c.cost).OrderByDescending(c => c), lastMonth.Select(c => c.cost));
                // Different totals show that the timeframe reaches the cost query rather than
                // being ignored.
                Assert.NotEqual(monthToDate.Sum(c => c.cost), lastMonth.Sum(c => c.cost));
                // The Yesterday timeframe yields an empty array here, not an error.
                Assert.Empty(await site.GetJson("/ManagementPortal/GetResourcesList?timeframe=Yesterday"));
            }
        }

        [Fact]
        public async Task AlternateQueriesTheConfiguredGroup()
        {
            using (var site = new Site())
            {
                await site.SignIn("paul.power@contoso.test");
                var costs = Costs(await site.GetJson("/ManagementPortal/GetResourcesListAlternate?timeframe=MonthToDate"));
                // The order is compared as returned, so the managed-app cost must come first and
                // be strictly higher.
                Assert.Equal(new[] { "eiq-managed-app", "eiqdeploystore" }, costs.Select(c => c.name));
                Assert.True(costs[0].cost > costs[1].cost);
            }
        }

        [Fact]
        public async Task PortalPageRendersForPowerUser()
        {
            using (var site = new Site())
            {
                await site.SignIn("paul.power@contoso.test");
                var page = await site.Client.GetAsync("/ManagementPortal/Index");
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                var html = await page.Content.ReadAsStringAsync();
                // The page is checked only for the URLs its scripts call, not for any cost data.
                Assert.Contains("/ManagementPortal/GetResourcesList?timeframe=", html);
                Assert.Contains("/ManagementPortal/GetPromptsSummary", html);
            }
        }
    }
}
