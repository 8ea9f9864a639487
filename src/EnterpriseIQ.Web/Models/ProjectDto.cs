/*
 * Holds one project's identifier and whether it is the selected one.
 */
namespace EnterpriseIQ.Web.Models
{
    public class ProjectDto
    {
        public string id { get; set; }
        public string projectid { get; set; }
        public bool isSelected { get; set; }
    }
}
