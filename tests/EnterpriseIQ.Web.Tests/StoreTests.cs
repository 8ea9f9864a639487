/*
 * Drives the repos directly, the way the site's code calls them, and reads back what they stored.
 * One test sets up project assignments through the site's UserManagement endpoints as a signed-in
 * admin, then checks that ProjectsRepo's queries honour them. The project and upn values come from
 * the SignedInTests base. Tests run one at a time because they share the stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Controllers;
using EnterpriseIQ.Web.Models;
using EnterpriseIQ.Web.OpenAI;
using EnterpriseIQ.Web.Repos;
using Xunit;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Tests
{
    // The repos as the site uses them, against the Cosmos DB stand-in, each test in a project of its own
    public class StoreTests : SignedInTests
    {
        [Fact]
        public async Task ProjectsAreAddedEditedReadAndDeleted()
        {
            var repo = new ProjectsRepo();
            var dto = new ProjectDto { projectid = project };
            await repo.Add(dto);
            // Add is expected to fill in the id on the very object passed to it, since the test
            // reads dto.id back afterwards.
            Assert.NotNull(dto.id);
            Assert.Equal(project, (await repo.GetById(dto.id)).projectid);
            dto.isSelected = true;
            await repo.Edit(dto);
            Assert.True((await repo.GetById(dto.id)).isSelected);
            await repo.DeleteById(dto.id);
            // After a delete, GetById is expected to return null rather than throw.
            Assert.Null(await repo.GetById(dto.id));
        }

        [Fact]
        public async Task ProjectsOfAUserComeFromItsOwnOrItsGroupsAssignments()
        {
            var repo = new ProjectsRepo();
            // Only mine and ofGroup get assigned below, so other stays unassigned and shows which
            // query ignores assignments.
            string mine = project + "-mine", ofGroup = project + "-group", other = project + "-other";
            foreach (var id in new[] { mine, ofGroup, other })
            {
                await repo.Add(new ProjectDto { projectid = id });
            }
            var site = new Site();
            // UserManagement calls made anonymously are sent to sign-in (see StartTests), so the
            // assignments are posted as a signed-in admin.
            await site.SignIn("ada.admin@contoso.test");
            // the user's role document sits under the same upn as its assignment
            await site.PostJson("/UserManagement/AssignRole", new { id = Guid.NewGuid().ToString(), upn, Role = "Root.PowerUser" });
            await site.PostJson("/UserManagement/ProjectAssignments", new { principalId = Guid.NewGuid().ToString(), principalType = "User", upn, assignedProjectIds = new[] { mine } });
            // The group lists its member with the upn upper-cased, so the lookup below only passes
            // if group members are matched regardless of case.
            await site.PostJson("/UserManagement/ProjectAssignments", new
            {
                principalId = Guid.NewGuid().ToString(), principalType = "Group", upn = "Group " + project, assignedProjectIds = new[] { ofGroup },
                groupUsersList = new[] { new { userPrincipalName = upn.ToUpperInvariant() } }
            });

            // With project "p1" the ids sort as "p1-group" before "p1-mine" because 'g' precedes
            // 'm', which sets the expected order; other must not appear.
            var ids = (await repo.GetProjects(upn, new List<string> { "Root.PowerUser" })).Select(p => p.projectid).OrderBy(p => p);
            Assert.Equal(new[] { ofGroup, mine }, ids);
            // A user with no roles and no assignments gets an empty list.
            Assert.Empty(await repo.GetProjects("stranger-" + upn, new List<string>()));
            // With Root.Admin even a stranger is expected to get every project, including the
            // unassigned one.
            var all = (await repo.GetProjects("stranger-" + upn, new List<string> { "Root.Admin" })).Select(p => p.projectid).ToList();
            Assert.Contains(other, all);
            Assert.Contains(mine, all);

            // Users are matched by userPrincipalName and groups by principalDisplayName, which
            // here equals the "Group " + project value posted as the group's upn.
            var marked = await repo.GetProjectsForUser(new UsersAndGroupsDtoValue { principalType = "User", userPrincipalName = upn });
            Assert.True(marked.Single(p => p.projectid == mine).isSelected);
            Assert.False(marked.Single(p => p.projectid == other).isSelected);
            var ofGroupMarked = await repo.GetProjectsForUser(new UsersAndGroupsDtoValue { principalType = "Group", principalDisplayName = "Group " + project });
            Assert.Equal(new[] { ofGroup }, ofGroupMarked.Where(p => p.isSelected).Select(p => p.projectid));
        }

        [Fact]
        public async Task RfpConversationsAreKeptPerUser()
        {
            var repo = new RfpConversationRepo();
            var rfp = new RfpResponse { upn = upn, name = "Tender 1", created = DateTimeOffset.UtcNow };
            await repo.Add(rfp);
            // rfp.id is read after Add, so by then the id is expected to be set.
            Assert.Equal("Tender 1", (await repo.GetById(rfp.id)).name);
            var summaries = await repo.GetAllForUser(upn);
            Assert.Equal(rfp.id, summaries.Single().id);
            // GetAllForUser returns only the conversations stored under the given upn.
            Assert.Empty(await repo.GetAllForUser("stranger-" + upn));
            await repo.DeleteById(rfp.id);
            Assert.Null(await repo.GetById(rfp.id));
        }

        [Fact]
        public async Task RfpFilesKeepToTheProjectAndDocType()
        {
            var repo = new RfpFilesRepo();
            // Unlike projects, a file without an id is expected to be rejected with
            // InvalidOperationException rather than given one.
            await Assert.ThrowsAsync<InvalidOperationException>(() => repo.Add(new RfpGroundingFile { name = "no id", projectId = project }));
            var template = new RfpGroundingFile { id = Guid.NewGuid().ToString(), name = "template.docx", docType = "Template", projectId = project };
            var grounding = new RfpGroundingFile { id = Guid.NewGuid().ToString(), name = "old-rfp.pdf", docType = "Grounding", projectId = project };
            var elsewhere = new RfpGroundingFile { id = Guid.NewGuid().ToString(), name = "other.pdf", docType = "Grounding", projectId = project + "-other" };
            foreach (var file in new[] { template, grounding, elsewhere })
            {
                await repo.Add(file);
            }
            // GetAll is passed only the doc type, yet the file in the other project must be left
            // out, so the repo is expected to limit results to the current project on its own.
            Assert.Equal(new[] { grounding.id }, (await repo.GetAll("Grounding")).Select(f => f.id));
            Assert.Equal(new[] { template.id }, (await repo.GetAllTemplates()).Select(f => f.id));

            template.statuscheck = true;
            // The whole template is written back under its id, and the changed statuscheck must
            // survive the round trip.
            await repo.UpdateTemplateById(template.id, template);
            Assert.True((await repo.GetById(template.id)).statuscheck);
            await repo.DeleteById(template.id);
            // After the only template is deleted, none remain for the project.
            Assert.Empty(await repo.GetAllTemplates());
        }

        [Fact]
        public void AssistantPromptNamesTheVectorStore()
        {
            var prompt = OpenAIConstants.BuildAssistantSystemPrompt("vs_abc123");
            // The placeholder must be replaced by the quoted store id, with no copy of it left in
            // the prompt.
            Assert.Contains("vector store \"vs_abc123\"", prompt);
            Assert.DoesNotContain("{{STORE_ID}}", prompt);
        }
    }
}
