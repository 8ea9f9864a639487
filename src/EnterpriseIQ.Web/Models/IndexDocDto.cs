/*
 * Shapes of a stored conversation. A root document carries the user, project, type and time, and
 * holds a list of child entries. Each child is a prompt with its answer text, an optional
 * stored-file reference and a thumbs state. DownloadResult carries only the reference and text of
 * one child.
 */
using System;
using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    public class IndexDocDtoRoot
    {
        public string id { get; set; }
        public string upn { get; set; }
        public DateTime dateTime { get; set; }
        public string eiqtype { get; set; }
        public string projectId { get; set; }
        public string prompt { get; set; }
        public string thumbsStatus { get; set; }
        public List<IndexDocDto> indexdocdto { get; set; }
    }

    public class IndexDocDto
    {
        public string id { get; set; }
        public string type { get; set; }
        public string text { get; set; }
        public string prompt { get; set; }
        public DateTime dateTime { get; set; }
        public bool documentReady { get; set; }
        public string errorMessage { get; set; }
        public string storeBlobReference { get; set; }
        public string messageContent { get; set; }
        public string thumbsStatus { get; set; }
        public object value { get; set; }
    }

    public class DownloadResult
    {
        public string storeBlobReference { get; set; }
        public string text { get; set; }
    }
}
