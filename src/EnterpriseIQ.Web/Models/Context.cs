/*
 * Groups the citations attached to a message with a free-text intent string.
 */
using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    public class Context
    {
        public List<Citation> citations { get; set; }
        public string intent { get; set; }
    }
}
