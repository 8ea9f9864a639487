/*
 * Exercises HistoryToDB against the database as a fresh user in a fresh project, which
 * SignedInTests sets up. Reads filtered by the signed-in user and project therefore see only this
 * test's documents. Every write is awaited before it is read, except SaveLogs, whose document the
 * test polls for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EnterpriseIQ.Web.Helper;
using EnterpriseIQ.Web.Models;
using EnterpriseIQ.Web.Repos;
using Xunit;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Tests
{
    // HistoryToDB as the site uses it, with a signed-in user of a project of its own
    public class HistoryTests : SignedInTests
    {
        /// <summary>
        /// Builds a chat root dated daysAgo days back with two child entries; only the first child
        /// has a stored-file reference.
        /// </summary>
        private IndexDocDtoRoot Chat(string projectId, string user, int daysAgo)
        {
            return new IndexDocDtoRoot
            {
                id = Guid.NewGuid().ToString(), upn = user, projectId = projectId, eiqtype = "chat", dateTime = DateTime.UtcNow.AddDays(-daysAgo),
                indexdocdto = new List<IndexDocDto>
                {
                    new IndexDocDto { id = "child-1", prompt = "Summarise the tender", text = "A summary", storeBlobReference = "blobs/final-1.docx" },
                    new IndexDocDto { id = "child-2", prompt = "List the risks", text = "Two risks" }
                }
            };
        }

        [Fact]
        public async Task ChatHistoryKeepsToTheLast30DaysOfTheUsersProject()
        {
            var history = new HistoryToDB();
            var recent = Chat(project, upn, 1);
            // Four chats: the one expected back, and one each that is 40 days old, in another
            // project, or by another user.
            foreach (var doc in new[] { recent, Chat(project, upn, 40), Chat(project + "-other", upn, 1), Chat(project, "other-" + upn, 1) })
            {
                await history.PushToCosmosDbAsync(doc);
            }

            // Only the recent chat of this user and project comes back, with both children in
            // stored order.
            var docs = await history.GetDocsExcludingFinalBytes(upn);
            Assert.Equal(new[] { recent.id }, docs.Select(d => d.id));
            Assert.Equal(new[] { "child-1", "child-2" }, docs[0].indexdocdto.Select(c => c.id));

            var byId = await history.GetDocsExcludingFinalBytesById(recent.id, upn);
            Assert.Equal("blobs/final-1.docx", byId.indexdocdto[0].storeBlobReference);
            // Lookup by id also checks the upn, so another user asking for the same id gets null.
            Assert.Null(await history.GetDocsExcludingFinalBytesById(recent.id, "other-" + upn));
            // Reads one child by root id and child id, which gives its file reference and text.
            var final = await history.GetFinalDocBytesFromCosmosDB(recent.id, "child-1");
            Assert.Equal("blobs/final-1.docx", final.storeBlobReference);
            Assert.Equal("A summary", final.text);
            Assert.Equal(2, (await history.GetDataFromCosmosDbByIdAsync(recent.id)).indexdocdto.Count);

            // An OpenAIChat document is what GetDataFromCosmosDbAsync returns; none of the chats
            // pushed above appear in its result.
            var openAiChat = new IndexDocDtoRoot { id = Guid.NewGuid().ToString(), upn = upn, projectId = project, eiqtype = "OpenAIChat", prompt = "Hello" };
            await history.PushToCosmosDbAsync(openAiChat);
            Assert.Equal(new[] { "Hello" }, (await history.GetDataFromCosmosDbAsync(upn)).Select(d => d.prompt));
        }

        [Fact]
        public async Task ThumbsToggleOnAndOff()
        {
            var history = new HistoryToDB();
            var chat = Chat(project, upn, 0);
            await history.PushToCosmosDbAsync(chat);
            // Setting the same value twice clears it: the first up sets thumbsStatus, and the
            // second returns it to null. An unknown child id returns false.
            Assert.True(await history.UpdateThumbsStatusInCosmosDbEIQAsync("child-2", "up", chat.id));
            Assert.Equal("up", (await history.GetDataFromCosmosDbByIdAsync(chat.id)).indexdocdto[1].thumbsStatus);
            Assert.True(await history.UpdateThumbsStatusInCosmosDbEIQAsync("child-2", "up", chat.id));
            Assert.Null((await history.GetDataFromCosmosDbByIdAsync(chat.id)).indexdocdto[1].thumbsStatus);
            Assert.False(await history.UpdateThumbsStatusInCosmosDbEIQAsync("no-such-child", "up", chat.id));

            var rfp = new RfpResponse { upn = upn, projectId = project, name = "Tender", created = DateTimeOffset.UtcNow };
            // RFP documents are added through their own repo, and thumbs on them toggle the same
            // way, keyed by the RFP id.
            await new RfpConversationRepo().Add(rfp);
            Assert.True(await history.UpdateThumbsStatusInCosmosDbRFPAsync(rfp.id, "down", "rfp"));
            Assert.Equal("down", (await history.GetAllDataFromRFPCosmosDbAsync()).Single().thumbsStatus);
            Assert.True(await history.UpdateThumbsStatusInCosmosDbRFPAsync(rfp.id, "down", "rfp"));
            Assert.Null((await history.GetAllDataFromRFPCosmosDbAsync()).Single().thumbsStatus);
        }

        [Fact]
        public async Task ConsoleLogsAreSavedAndReadBack()
        {
            var history = new HistoryToDB();
            // The lines written to Console between StartCapture and StopCapture are what SaveLogs
            // stores, in order.
            ConsoleCapture.StartCapture();
            Console.WriteLine("Started indexing");
            Console.WriteLine("Finished indexing");
            history.SaveLogs(upn, ConsoleCapture.StopCapture(), "RefreshIndexing");
            // SaveLogs is not awaited, so the test waits until its document appears before reading
            // the logs back.
            Cosmos.Eventually(docs => docs.Count == 1, "History", "SELECT * FROM c WHERE c.upn = @p0", upn);

            var log = (await history.GetLogsFromCosmosDbAsync()).Single();
            Assert.Equal("RefreshIndexing", log.eiqtype);
            Assert.Equal(new[] { "Started indexing", "Finished indexing" }, log.consoleHistory);
        }
    }
}
