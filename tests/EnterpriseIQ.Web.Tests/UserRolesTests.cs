/*
 * Exercises user management end to end through the signed-in site: role assignment with its
 * duplicate and missing-user failures, project assignments stored under their principal, and the
 * management portal's prompt summaries. The last test writes a chat and two RFP conversations
 * straight into the stores, then reads the summaries over HTTP as a different user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Helper;
using EnterpriseIQ.Web.Models;
using EnterpriseIQ.Web.Repos;
using Newtonsoft.Json.Linq;
using Xunit;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Tests
{
    public class UserRolesTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own upn and its stored
        /// documents do not mix with those of other tests or earlier runs.
        /// </summary>
        private readonly string upn = Guid.NewGuid().ToString("N") + "@contoso.test";

        [Fact]
        public async Task RolesAreAssignedUpdatedListedAndDeleted()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                var user = new { id = Guid.NewGuid().ToString(), upn, Role = "Root.PowerUser", displayName = "Rita" };
                Assert.True((bool)(await site.PostJson("/UserManagement/AssignRole", user))["success"]);
                // Posting the same id and upn a second time is expected to fail, so a user cannot
                // be assigned twice.
                Assert.False((bool)(await site.PostJson("/UserManagement/AssignRole", user))["success"]);
                var update = new { user.id, upn, Role = "Root.Admin", user.displayName };
                Assert.True((bool)(await site.PostJson("/UserManagement/UpdateRole", update))["success"]);
                // Single also checks that exactly one listed user carries this upn after the
                // update.
                var listed = (await site.GetJson("/UserManagement/Users"))["data"].Single(u => (string)u["upn"] == upn);
                Assert.Equal("Root.Admin", (string)listed["role"]);

                Assert.True((bool)(await site.PostJson("/UserManagement/DeleteUser", new { user.id, upn }))["success"]);
                // Deleting a user that is already gone reports failure with an error message
                // rather than succeeding silently.
                var again = await site.PostJson("/UserManagement/DeleteUser", new { user.id, upn });
                Assert.False((bool)again["success"]);
                Assert.StartsWith("Error deleting user: ", (string)again["message"]);
                // Updating a deleted user fails too, so UpdateRole does not recreate a missing
                // user.
                Assert.False((bool)(await site.PostJson("/UserManagement/UpdateRole", update))["success"]);
                Assert.DoesNotContain((await site.GetJson("/UserManagement/Users"))["data"], u => (string)u["upn"] == upn);
            }
        }

        [Fact]
        public async Task ProjectAssignmentNeedsAPrincipalAndIsStoredUnderIt()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                // Without a principalId the request is refused with a fixed message.
                var invalid = await site.PostJson("/UserManagement/ProjectAssignments", new { principalType = "User", upn });
                Assert.False((bool)invalid["success"]);
                Assert.Equal("Invalid request.", (string)invalid["message"]);

                var principalId = Guid.NewGuid().ToString();
                var request = new { principalId, principalType = "User", upn, assignedProjectIds = new[] { "proj-alpha" } };
                Assert.True((bool)(await site.PostJson("/UserManagement/ProjectAssignments", request))["success"]);
                // The @p0 parameter is bound to upn; the stored document's id must be the posted
                // principalId.
                var stored = Cosmos.Query("UserRoles", "SELECT * FROM c WHERE c.upn = @p0", upn).Single();
                Assert.Equal(principalId, (string)stored["id"]);
                Assert.Equal(new[] { "proj-alpha" }, stored["assignedProjectIds"].ToObject<string[]>());
            }
        }

        [Fact]
        public async Task PromptSummariesShowTheProjectsChatsAndRfpsNewestFirst()
        {
            Cosmos.SignedIn(upn, "proj-alpha");
            var chatId = Guid.NewGuid().ToString();
            // The chat has one child whose id is chatId + "-1"; the summary is expected to list
            // children individually, so it is found by that id.
            await new HistoryToDB().PushToCosmosDbAsync(new IndexDocDtoRoot
            {
                id = chatId, upn = upn, projectId = "proj-alpha", eiqtype = "chat", dateTime = DateTime.UtcNow,
                indexdocdto = new System.Collections.Generic.List<IndexDocDto> { new IndexDocDto { id = chatId + "-1", prompt = "Which SLA?", text = "99.9%", thumbsStatus = "up" } }
            });
            var rfps = new RfpConversationRepo();
            var older = new RfpResponse { upn = upn, projectId = "proj-alpha", name = "Older " + upn, created = DateTimeOffset.UtcNow.AddDays(-2) };
            var newer = new RfpResponse { upn = upn, projectId = "proj-alpha", name = "Newer " + upn, created = DateTimeOffset.UtcNow };
            await rfps.Add(older);
            await rfps.Add(newer);
            // The direct writes are done; the static current context is reset before the rest of
            // the test goes through HTTP.
            System.Web.HttpContext.Current = null;

            using (var site = new Site())
            {
                // The data is stored under upn, yet it is read by another signed-in user, so the
                // summaries must cover the project's items, not only the caller's own.
                await site.SignIn("paul.power@contoso.test");
                var child = (await site.GetJson("/ManagementPortal/GetPromptsSummary")).Single(c => (string)c["id"] == chatId + "-1");
                Assert.Equal("Which SLA?", (string)child["prompt"]);
                Assert.Equal("99.9%", (string)child["text"]);
                Assert.Equal("up", (string)child["thumbsStatus"]);
                // Only names ending in this test's upn are kept, which ignores conversations left
                // by other tests; "Newer" was created now and "Older" two days earlier, so newer
                // comes first.
                var names = (await site.GetJson("/ManagementPortal/GetrfpPromptsSummary")).Select(r => (string)r["name"]).Where(n => n.EndsWith(upn));
                Assert.Equal(new[] { newer.name, older.name }, names);
            }
        }
    }
}
