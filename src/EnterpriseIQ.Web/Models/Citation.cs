/*
 * Holds one cited source chunk; title, url and filepath are typed object, so they accept values of
 * any type.
 */
namespace EnterpriseIQ.Web.Models
{
    public class Citation
    {
        public string content { get; set; }
        public object title { get; set; }
        public object url { get; set; }
        public object filepath { get; set; }
        public string chunk_id { get; set; }
    }
}
