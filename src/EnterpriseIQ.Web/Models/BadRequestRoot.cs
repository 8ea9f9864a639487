/*
 * Mirrors a JSON error body shaped as { error: { requestid, code, message } }.
 */
using System.Web;

namespace EnterpriseIQ.Web.Models
{
    public class BadRequestError
    {
        public string requestid { get; set; }
        public int code { get; set; }
        public string message { get; set; }
    }

    public class BadRequestRoot
    {
        public BadRequestError error { get; set; }
    }

  

}
