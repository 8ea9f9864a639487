/*
 * A log record: the upn it belongs to, when it was made, its eiqtype, and a list of console lines
 * kept with it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;

namespace EnterpriseIQ.Web.Models
{
    public class LogsDto
    {
        public string id { get; set; }
        public string eiqtype { get; set; }
        public string upn { get; set; }
        public DateTime dateTime { get; set; }
        public List<string> consoleHistory { get; set; }

    }
}
