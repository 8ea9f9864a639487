/*
 * One message: role, text, end-of-turn flag and an optional citation context.
 */
namespace EnterpriseIQ.Web.Models
{
    public class Message
    {
        public string role { get; set; }
        public string content { get; set; }
        public bool end_turn { get; set; }
        public Context context { get; set; }
    }
}
