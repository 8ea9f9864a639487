/*
 * Calls the user-management endpoints as an admin. The tests check how directory search matches,
 * the history entry each search logs, and how app role assignments come back with role names, UPNs
 * and group members.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EnterpriseIQ.Web.Tests
{
    public class DirectoryTests
    {
        private static async Task<string[]> Search(Site site, string txt)
        {
            // Posts the text as the JSON field txt and returns the UPNs sorted, so the tests
            // compare sets, not the site's order.
            var json = await site.PostJson("/UserManagement/SearchUser", new { txt });
            return json["data"].Select(u => (string)u["userPrincipalName"]).OrderBy(u => u).ToArray();
        }

        [Fact]
        public async Task SearchFindsUsersByNameOrUpnPrefixInAnyCase()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                // Matching ignores case: the upper-case ADA finds both users whose name or UPN
                // begins with ada.
                Assert.Equal(new[] { "ada.admin@contoso.test", "nobody@contoso.test" }, await Search(site, "ADA"));
                Assert.Equal(new[] { "paul.power@contoso.test" }, await Search(site, "paul.p"));
                // Text with an apostrophe is matched as text: Otto O' finds one user, and a lone
                // apostrophe below finds nobody rather than failing.
                Assert.Equal(new[] { "otto.oneil@contoso.test" }, await Search(site, "Otto O'"));
                Assert.Empty(await Search(site, "zz"));
                Assert.Empty(await Search(site, "'"));
            }
        }

        [Fact]
        public async Task SearchLeavesItsConsoleLogInTheHistory()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                // Counts this user's history entries whose console lines include the search start
                // message, before and after one search.
                const string query = "SELECT * FROM c WHERE c.upn = @p0 AND ARRAY_CONTAINS(c.consoleHistory, 'Started Searching User...')";
                var before = Cosmos.Query("History", query, "ada.admin@contoso.test").Count;
                await Search(site, "grace");
                var logs = Cosmos.Eventually(docs => docs.Count > before, "History", query, "ada.admin@contoso.test");
                // A search adds exactly one entry, and each entry carries the admin's project,
                // proj-alpha.
                Assert.Equal(before + 1, logs.Count);
                Assert.All(logs, log => Assert.Equal("proj-alpha", (string)log["projectId"]));
            }
        }

        [Fact]
        public async Task AppUsersAndGroupsCarryRoleNamesMembersAndUpns()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                var data = (JArray)(await site.GetJson("/UserManagement/GetAllUsersAndGroups"))["data"];
                // Three assignments, two to users and one to a group, are sorted by id for
                // comparison.
                Assert.Equal(new[] { "assign-ada", "assign-group", "assign-paul" }, data.Select(a => (string)a["id"]).OrderBy(a => a));
                var ada = data.Single(a => (string)a["id"] == "assign-ada");
                Assert.Equal("Root.Admin", (string)ada["appRoleName"]);
                Assert.Equal("ada.admin@contoso.test", (string)ada["userPrincipalName"]);
                var group = data.Single(a => (string)a["principalType"] == "Group");
                Assert.Equal("Root.PowerUser", (string)group["appRoleName"]);
                // The group's entry lists the UPNs of its members in groupUsersList.
                Assert.Equal(new[] { "grace.group@contoso.test", "otto.oneil@contoso.test" },
                    group["groupUsersList"].Select(u => (string)u["userPrincipalName"]).OrderBy(u => u));
            }
        }
    }
}
