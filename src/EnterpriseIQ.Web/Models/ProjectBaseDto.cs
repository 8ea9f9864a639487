/*
 * ProjectBaseDto fills its projectid from the current request's ProjectId claim when it is
 * constructed. The other classes are plain shapes for deployment settings and a data/object list
 * wrapper.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;

namespace EnterpriseIQ.Web.Models
{
    public class ProjectBaseDto
    {
        public string projectid { get; set; }

        /// <summary>
        /// Outside a request, or when the user lacks a ClaimsIdentity or a ProjectId claim,
        /// projectid stays null. A deserializer that runs this constructor can overwrite the value
        /// afterwards.
        /// </summary>
        public ProjectBaseDto()
        {
            var claimsIdentity = HttpContext.Current?.User?.Identity as ClaimsIdentity;
            this.projectid = claimsIdentity?.FindFirst("ProjectId")?.Value;

        }
    }

    public class ProjectAIModelDto
    {
        public string aiDeploymentName { get; set; }
        public string aiDeploymentVersion { get; set; }
        public string isdefault { get; set; }
        public string inbuilt { get; set; }

    }

    public class AIDeploymentRoot
    {
        public List<Datum> data { get; set; }
        public string @object { get; set; }
    }


    public class ScaleSettings
    {
        public string scale_type { get; set; }
    }
}
