/*
 * Plain data holder pairing a file name with a creation time that keeps its UTC offset.
 */
using System;

namespace EnterpriseIQ.Web.Controllers
{
    public class BlobDetails
    {
        public string FileName { get; set; }
        public DateTimeOffset CreationTime { get; set; }
    }

}
