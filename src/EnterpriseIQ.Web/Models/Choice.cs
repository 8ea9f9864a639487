/*
 * Holds one entry of a response: its index, stop reason and message.
 */
namespace EnterpriseIQ.Web.Models
{
    public class Choice
    {
        public int index { get; set; }
        public string finish_reason { get; set; }
        public Message message { get; set; }
    }
}
