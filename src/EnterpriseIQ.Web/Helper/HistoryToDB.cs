/*
 * Reads and writes chat history, admin console logs, RFP conversation records and per-user theme
 * settings in Azure Cosmos DB through one DocumentClient per instance. Connection settings come
 * from static fields filled from a key vault once, when the class is first used. Every query
 * except the master lookup in the chat thumbs update and the theme lookup filters on the projectid
 * of the instance's project field. Chat history is stored as master documents that hold an
 * indexdocdto array of child entries. Reads either project selected child fields, pull one child's
 * blob reference and text, or flatten children into one list, while the thumbs methods read a
 * whole document, toggle one value and replace it.
 */
using Cyvelio.KeyVault;
using EnterpriseIQ.Web.Models;
using static EnterpriseIQ.Web.Models.RfpModels;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EnterpriseIQ.Web.Helper
{
    public class HistoryToDB
    {
        /// <summary>
        /// Static initializers run in textual order, so kVault must stay above the four secret
        /// fields that call it; the values are fetched once and shared by every instance.
        /// </summary>
        private static KeyVaultService kVault = new KeyVaultService();
        private static string EndpointUrl = kVault.GetSecret("endpointUrl");
        private static string PrimaryKey = kVault.GetSecret("dbkey");
        private static string DatabaseId = kVault.GetSecret("databaseId");
        /// <summary>
        /// DatabaseId and CollectionId address the main history collection; the RFP and theme
        /// methods reuse DatabaseId with a literal collection name instead.
        /// </summary>
        private static string CollectionId = kVault.GetSecret("collectionId");

        DocumentClient client;
        ProjectBaseDto project;

        public HistoryToDB()
        {
            // Each instance builds its own client from the shared endpoint and key, so a
            // HistoryToDB must exist before any read or write.
            client = new DocumentClient(new Uri(EndpointUrl), PrimaryKey);
            project = new ProjectBaseDto();
        }

        /// <summary>
        /// Upsert creates the document or overwrites the one with the same id, so saving a chat
        /// master again replaces its whole indexdocdto array; errors are rethrown to the caller,
        /// and non-client errors are also written to the console.
        /// </summary>
        public async Task PushToCosmosDbAsync(IndexDocDtoRoot data)
        {
            Uri docCollUri = UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId);

            try
            {
                await client.UpsertDocumentAsync(docCollUri, data);
            }
            catch (DocumentClientException dce)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Create, unlike upsert, is rejected by the service when a document with the same id
        /// already exists; SaveLogs gives each entry a fresh GUID id so its writes are new
        /// documents.
        /// </summary>
        public async Task PushToCosmosDbAsync(EIQAdminHistoryDto data)
        {
            try
            {
                // Try to create the document
                await client.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId), data);
            }
            catch (DocumentClientException dce)
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns every non-chat entry for the project, newest first, with only the five selected
        /// fields filled; ToList enumerates all result pages before the method returns.
        /// </summary>
        public async Task<List<LogsDto>> GetLogsFromCosmosDbAsync()
        {
            string sqlQuery = "SELECT c.id, c.eiqtype, c.upn, c.dateTime, c.consoleHistory FROM c WHERE c.eiqtype != 'chat' and c.projectId = @projectId ORDER BY c.dateTime DESC";
            // EnableCrossPartitionQuery lets the query fan out over all partitions instead of
            // requiring a single partition key value.
            FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
            SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
            {
                new SqlParameter("@projectId", project.projectid)
            });

            var documents = client.CreateDocumentQuery<LogsDto>(
                UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                querySpec,
                queryOptions
            ).ToList();
            return documents;

        }
        /// <summary>
        /// Lists one user's 'OpenAIChat' entries for the project, newest first; only id and prompt
        /// are selected, so other IndexDocDtoRoot properties stay at their defaults.
        /// </summary>
        public async Task<IEnumerable<IndexDocDtoRoot>> GetDataFromCosmosDbAsync(string upn)
        {
            string sqlQuery = "SELECT c.id, c.prompt FROM c WHERE c.upn = @upn AND c.eiqtype = 'OpenAIChat' and c.projectId = @projectId ORDER BY c.dateTime DESC";

            try
            {
                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@upn", upn),
                    new SqlParameter("@projectId", project.projectid)
                });

                var documents = client.CreateDocumentQuery<IndexDocDtoRoot>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                    querySpec,
                    queryOptions
                ).ToList();

                return documents;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Returns the user's chat masters for the project from roughly the last 30 days, newest
        /// first, rebuilding each indexdocdto array from a fixed list of child fields so that
        /// unlisted child properties, storeBlobReference among them, are not transferred;
        /// GetFinalDocBytesFromCosmosDB fetches one child's blob reference when it is needed.
        /// </summary>
        public async Task<List<IndexDocDtoRoot>> GetDocsExcludingFinalBytes(string upn)
        {
            // Using a single query with an array of selected properties from the array of children
            var querySpec = new SqlQuerySpec
            {
                QueryText = @"
                 SELECT 
                    c.id AS id,
                    c.upn AS upn,
                    c.dateTime AS dateTime,
                    c.eiqtype AS eiqtype,
                    c.projectId AS projectId,
                    ARRAY(
                        SELECT VALUE {
                            ""id"": d.id,
                            ""type"": d.type,
                            ""text"": d.text,
                            ""prompt"": d.prompt,
                            ""dateTime"": d.dateTime,
                            ""documentReady"": d.documentReady,
                            ""errorMessage"": d.errorMessage,
                            ""messageContent"": d.messageContent,
                            ""thumbsStatus"": d.thumbsStatus,
                            ""value"": d[""value""]
                        }
                        FROM d IN c.indexdocdto
                    ) AS indexdocdto
                FROM c
                WHERE c.projectId = @projectId 
                  AND c.upn = @upn 
                  AND c.eiqtype = 'chat'
                  AND c.dateTime >= DateTimeAdd(""day"", -30, GetCurrentDateTime())
                ORDER BY c.dateTime DESC
                "
                ,
                Parameters = new SqlParameterCollection
            {
                new SqlParameter("@projectId", project.projectid),
                new SqlParameter("@upn", upn)
            }
            };

            // In the query above, d["value"] uses bracket syntax because VALUE is a keyword in the
            // query language, and the cutoff is the server's current UTC time minus 30 days; a run
            // at noon on day 40 keeps entries from noon on day 10 onward.
            var queryOptions = new FeedOptions
            {
                EnableCrossPartitionQuery = true
            };

            // Execute the query
            var result = client.CreateDocumentQuery<IndexDocDtoRoot>(
                UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                querySpec,
                queryOptions
            ).ToList();

            return result;
        }


        /// <summary>
        /// Fetches one chat master by id, scoped to project, user and 'chat' type, with the same
        /// child fields as GetDocsExcludingFinalBytes plus storeBlobReference and the master's own
        /// thumbsStatus; no date cutoff applies, and the result is null when nothing matches.
        /// </summary>
        public async Task<IndexDocDtoRoot> GetDocsExcludingFinalBytesById(string masterId, string upn)
        {
            var querySpec = new SqlQuerySpec
            {
                QueryText = @"
            SELECT 
                c.id AS id,
                c.upn AS upn,
                c.dateTime AS dateTime,
                c.eiqtype AS eiqtype,
                c.projectId AS projectId,
                c.thumbsStatus AS thumbsStatus,
                ARRAY(
                    SELECT VALUE {
                        ""id"": d.id,
                        ""type"": d.type,
                        ""text"": d.text,
                        ""prompt"": d.prompt,
                        ""dateTime"": d.dateTime,
                        ""documentReady"": d.documentReady,
                        ""errorMessage"": d.errorMessage,
                        ""storeBlobReference"": d.storeBlobReference,
                        ""messageContent"": d.messageContent,
                        ""thumbsStatus"": d.thumbsStatus,
                        ""value"": d['value']
                    }
                    FROM d IN c.indexdocdto
                ) AS indexdocdto
            FROM c
            WHERE c.id = @id AND c.projectId = @projectId AND c.upn = @upn AND c.eiqtype = 'chat'",
                Parameters = new SqlParameterCollection
                {
                    new SqlParameter("@projectId", project.projectid),
                    new SqlParameter("@id", masterId),
                    new SqlParameter("@upn", upn)
                }
            };

            var queryOptions = new FeedOptions
            {
                EnableCrossPartitionQuery = true
            };

            // Execute the query
            var result = client.CreateDocumentQuery<IndexDocDtoRoot>(
                UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                querySpec,
                queryOptions
            ).AsEnumerable().FirstOrDefault(); // Using FirstOrDefault to get a single result

            return result;
        }

        public async Task<DownloadResult> GetFinalDocBytesFromCosmosDB(string masterId, string docId)
        {
            var querySpec = new SqlQuerySpec
            {
                QueryText = @"
                SELECT docBytes.storeBlobReference AS storeBlobReference, docBytes.text AS text
                FROM c 
                JOIN docBytes IN c.indexdocdto
                WHERE c.id = @masterId 
                  AND c.projectId = @projectId
                  AND docBytes.id = @docId",
                Parameters = new SqlParameterCollection
                {
                    new SqlParameter("@masterId", masterId),
                    new SqlParameter("@projectId", project.projectid),
                    new SqlParameter("@docId", docId)
                }
            };

            var queryOptions = new FeedOptions
            {
                EnableCrossPartitionQuery = true
            };

            // Execute the query
            var result = client.CreateDocumentQuery<DownloadResult>(
                UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                querySpec,
                queryOptions
            ).AsEnumerable().FirstOrDefault(); // Using FirstOrDefault to get a single result

            return result;
        }


        /// <summary>
        /// Loads full chat masters for the project, then flattens them in memory so each child
        /// becomes a new IndexDocDto carrying only id, prompt, text and thumbsStatus; masters with
        /// 3 children and with a null array give 3 items, the null treated as empty. Items follow
        /// master order, newest first, then stored child order.
        /// </summary>
        public async Task<IEnumerable<IndexDocDto>> GetAllDataFromCosmosDbAsync()
        {
            string sqlQuery = "SELECT * FROM c WHERE c.eiqtype = 'chat' AND c.projectId = @projectId ORDER BY c.dateTime DESC";

            try
            {
                var documentsQuery = client.CreateDocumentQuery<IndexDocDtoRoot>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                    new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                    {
                        new SqlParameter("@projectId", project.projectid)
                    }),
                    new FeedOptions { EnableCrossPartitionQuery = true }
                ).ToList();

                // Flatten the nested child documents and return only 'id', 'prompt', 'text' and 'thumbsStatus'
                var result = documentsQuery.SelectMany(root => root.indexdocdto ?? new List<IndexDocDto>())
                    .Select(child => new IndexDocDto
                    {
                        id = child.id,
                        prompt = child.prompt,
                        text = child.text,
                        thumbsStatus = child.thumbsStatus
                    })
                    .ToList();

                return result;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the "RfpConversations" collection, sorted by created rather than dateTime, with
        /// only id, name, summary and thumbsStatus filled.
        /// </summary>
        public async Task<IEnumerable<RfpResponse>> GetAllDataFromRFPCosmosDbAsync()
        {
            string sqlQuery = "SELECT c.id, c.name, c.summary, c.thumbsStatus FROM c where c.projectId = @projectId ORDER BY c.created DESC";

            try
            {

                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@projectId", project.projectid)
                });

                var result = client.CreateDocumentQuery<RfpResponse>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, "RfpConversations"),
                    querySpec,
                    queryOptions
                ).ToList();

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the whole document with this id in the project, child entries included, or null
        /// when none matches.
        /// </summary>
        public async Task<IndexDocDtoRoot> GetDataFromCosmosDbByIdAsync(string id)
        {
            string sqlQuery = "SELECT * FROM c WHERE c.id = @id and c.projectId = @projectId";

            try
            {
                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@id", id),
                    new SqlParameter("@projectId", project.projectid)
                });

                var document = client.CreateDocumentQuery<IndexDocDtoRoot>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                    querySpec,
                    queryOptions
                ).AsEnumerable().FirstOrDefault();

                return document;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Updates feedback on one chat child: finds the master by id alone, locates the child by
        /// childId, toggles its status and replaces the master; returns false when the master or
        /// child is absent, and service errors propagate.
        /// </summary>
        public async Task<bool> UpdateThumbsStatusInCosmosDbEIQAsync(string childId, string thumbsStatus, string masterId)
        {
            try
            {
                // The full document is read because ReplaceDocumentAsync stores the object exactly
                // as sent, so a projected read would drop every unselected field from the saved
                // document.
                string sqlQuery = "SELECT * FROM c WHERE c.id = @masterId";
                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@masterId", masterId)
                });

                var masterDoc = client.CreateDocumentQuery<IndexDocDtoRoot>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, CollectionId),
                    querySpec,
                    queryOptions
                ).AsEnumerable().FirstOrDefault();

                if (masterDoc != null)
                {
                    // If several children share childId, only the first one is changed.
                    var childDoc = masterDoc.indexdocdto.FirstOrDefault(x => x.id == childId);
                    if (childDoc != null)
                    {
                        // Toggle rule: sending the status already stored clears it to null, any
                        // other value replaces it; stored "up" plus "up" gives null, stored "up"
                        // plus "down" gives "down". The comparison is ordinal and case-sensitive.
                        if (childDoc.thumbsStatus == thumbsStatus)
                        {
                            childDoc.thumbsStatus = null;
                        }
                        else
                        {
                            childDoc.thumbsStatus = thumbsStatus;
                        }

                        // Update the document in Cosmos DB
                        var documentUri = UriFactory.CreateDocumentUri(DatabaseId, CollectionId, masterId);
                        // Replace needs the document to exist under masterId, which holds here
                        // because it was just read by that id.
                        await client.ReplaceDocumentAsync(documentUri, masterDoc);
                        return true;
                    }
                    else
                    {
                        // Handle the case where the specific document with the given childId was not found
                        return false;
                    }
                }
                else
                {
                    // Handle the case where the document with the given ID was not found
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Applies the same toggle to a whole RFP record in "RfpConversations", located by id and
        /// project; returns false when none matches.
        /// </summary>
        public async Task<bool> UpdateThumbsStatusInCosmosDbRFPAsync(string id, string thumbsStatus, string searchType)
        {
            try
            {
                string sqlQuery = "SELECT * FROM c WHERE c.id = @id and c.projectId = @projectId";
                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@id", id),
                    new SqlParameter("@projectId", project.projectid)
                });

                var document = client.CreateDocumentQuery<RfpResponse>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, "RfpConversations"),
                    querySpec,
                    queryOptions
                ).AsEnumerable().FirstOrDefault();

                if (document != null)
                {
                    // Same toggle as the chat variant: a repeated status clears to null, a
                    // different one overwrites.
                    if (document.thumbsStatus == thumbsStatus)
                    {
                        document.thumbsStatus = null;
                    }
                    else
                    {
                        document.thumbsStatus = thumbsStatus;
                    }

                    // Update the document in Cosmos DB
                    var documentUri = UriFactory.CreateDocumentUri(DatabaseId, "RfpConversations", id);
                    // The RfpResponse read above is written back as the full document under the
                    // same id in "RfpConversations".
                    await client.ReplaceDocumentAsync(documentUri, document);

                    // Return true to indicate that the update was successful
                    return true;
                }
                else
                {
                    // Handle the case where the document with the given id was not found
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Records one admin console session as a new history entry with a fresh GUID id, the
        /// server's local time and the instance's projectid, so GetLogsFromCosmosDbAsync returns it
        /// unless eiqtype is "chat".
        /// </summary>
        public void SaveLogs(string user, List<string> consoleLinesUpload, string eiqtype)
        {
            EIQAdminHistoryDto dto = new EIQAdminHistoryDto();
            dto.id = Guid.NewGuid().ToString();
            dto.eiqtype = eiqtype;
            dto.upn = user;
            dto.dateTime = DateTime.Now;
            dto.consoleHistory = consoleLinesUpload;
            dto.projectId = project.projectid;
            PushToCosmosDbAsync(dto);
        }

        /// <summary>
        /// Keeps one theme document per user in "AppTheme" by reusing the id of an existing
        /// document for the upn, so the upsert overwrites it instead of adding another.
        /// </summary>
        public async Task SaveTheme(string user, string themekey)
        {
            try
            {
                ThemeDto dto = new ThemeDto();
                string sqlQuery = "SELECT * FROM c WHERE c.upn = @upn";
                FeedOptions queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                SqlQuerySpec querySpec = new SqlQuerySpec(sqlQuery, new SqlParameterCollection
                {
                    new SqlParameter("@upn", user)
                });

                var documents = client.CreateDocumentQuery<ThemeDto>(
                    UriFactory.CreateDocumentCollectionUri(DatabaseId, "AppTheme"),
                    querySpec,
                    queryOptions
                ).ToList();

                // When several documents share the upn, only the first one's id is reused and the
                // others stay as stored.
                if (documents.Count > 0)
                {
                    var existingDocument = documents.FirstOrDefault();
                    dto.id = existingDocument.id;
                }
                else
                {
                    // A user's first save gets a new GUID id, so the upsert below creates the
                    // document.
                    dto.id = Guid.NewGuid().ToString();
                }

                dto.upn = user;
                dto.themevalue = themekey;

                // The upsert replaces the stored document with dto as a whole, so only the id, upn
                // and themevalue set here are written.
                await client.UpsertDocumentAsync(UriFactory.CreateDocumentCollectionUri(DatabaseId, "AppTheme"), dto);
            }
            catch (DocumentClientException dce)
            {
            }
            catch (Exception ex)
            {
            }
        }
    }
}
