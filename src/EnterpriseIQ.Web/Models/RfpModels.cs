/*
 * RFP data shapes nested under RfpModels. RfpResponse is the result of answering an RFP, keyed by
 * id and tied to a upn and a projectId. BuildRfpResponseRequest carries the file content and names
 * used to build one. RfpGroundingFile describes a reference document held in a vector store and in
 * blob storage. RfpGroundFilesInfo pairs a list of these files with one status for the store.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using static EnterpriseIQ.Web.Models.RfpModels;

namespace EnterpriseIQ.Web.Models
{
    public class RfpModels
    {
        /// <summary>
        /// RFP response
        /// </summary>
        public class RfpResponse
        {
            /// <summary>
            /// Unique ID of the Response
            /// </summary>
            public string id { get; set; }

            /// <summary>
            /// Upn of the user
            /// </summary>
            public string upn { get; set; }

            /// <summary>
            /// Name of the RFP Response
            /// </summary>
            public string name { get; set; }

            public string threadId { get; set; }

            public string summary { get; set; }

            /// <summary>
            /// numberOfQuestions counts every question, while questionsRequireAttention lists only
            /// those flagged, and the list stays null when it is never set.
            /// </summary>
            public int numberOfQuestions { get; set; }

            public List<string> questionsRequireAttention { get; set; }

            public string markdownResponse { get; set; }

            /// <summary>
            /// Holds the whole generated document in memory, and Newtonsoft writes a byte array as
            /// a single base64 string.
            /// </summary>
            public byte[] finalDocBytes { get; set; }

            /// <summary>
            /// DateTimeOffset keeps the offset, so creation times from different zones still
            /// compare correctly.
            /// </summary>
            public DateTimeOffset created { get; set; }
            public string thumbsStatus { get; set; }
            public string errorMessage { get; set; }

            public string prompt { get; set; }
            public string projectId { get; set; }
        }

        public class RfpResponseSummary
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Request to server for converting RFP file
        /// </summary>
        public class BuildRfpResponseRequest
        {
            public string content { get; set; }
            public string fileMarkdown { get; set; }
            public string threadName { get; set; }
            public string customerName { get; set; }
            public string mname { get; set; }
            public string mversion { get; set; }
            public string id { get; set; }
        }

        /// <summary>
        /// RFP grounding file
        /// </summary>
        public class RfpGroundingFile
        {
            /// <summary>
            /// Unique ID of the file in the vector store
            /// </summary>
            public string id { get; set; }

            /// <summary>
            /// Original filename
            /// </summary>
            public string name { get; set; }

            public string vectorStoreFileId { get; set; }

            public string instanceId { get; set; }

            public string blobPath { get; set; }

            /// <summary>
            /// Times are kept with their offset, as in RfpResponse.
            /// </summary>
            public DateTimeOffset created { get; set; }

            public string docType { get; set; }
            /// <summary>
            /// A non-nullable bool, so it defaults to false when the JSON leaves it out.
            /// </summary>
            public bool statuscheck { get; set; }
            public string projectId { get; set; }
        }

        /// <summary>
        /// Callers read the file details and the state of the whole store from one object, with a
        /// single storeStatus string rather than one per file.
        /// </summary>
        public class RfpGroundFilesInfo
        {
            public List<RfpGroundingFile> files { get; set; }
            public string storeStatus { get; set; }
        }

    }
}
