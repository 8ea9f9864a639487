/*
 * Data shapes for stored documents: one run's console lines tagged with user, type, time and
 * project, and one user's saved theme value.
 */
using System;
using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    public class EIQAdminHistoryDto
    {
        public string id { get; set; }
        public string eiqtype { get; set; }
        public string upn { get; set; }
        public DateTime dateTime { get; set; }
        public List<string> consoleHistory { get; set; }
        public string projectId { get; set; }
    }

    public class ThemeDto
    {
        public string id { get; set; }
        public string upn { get; set; }
        public string themevalue { get; set; }
    }
}
