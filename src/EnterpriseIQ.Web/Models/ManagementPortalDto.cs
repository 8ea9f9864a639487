using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    public class ManagementPortalDtoValue
    {
        public string name { get; set; }
        public string resourceType { get; set; }
        public string location { get; set; }
        public double cost { get; set; }
    }

    // Answer of the Cost Management query: each row is [cost, resourceType, resourceId, location, currency]
    public class CostManagement
    {
        public CostManagementProperties properties { get; set; }
    }

    public class CostManagementProperties
    {
        public List<List<object>> rows { get; set; }
    }

    // One AI deployment (AIDeploymentRoot.data)
    public class Datum
    {
        public string id { get; set; }
        public string model { get; set; }
        public string status { get; set; }
        public ScaleSettings scale_settings { get; set; }
    }
}
