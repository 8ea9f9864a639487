using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    // The service principal of the app (EnterpriseAppObjectDto.value)
    public class Value
    {
        public string id { get; set; }
        public List<AppRole> appRoles { get; set; }
    }

    public class AppRole
    {
        public string id { get; set; }
        public string value { get; set; }
    }

    public class UsersByGroupDtoValue
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string userPrincipalName { get; set; }
    }

    // A Graph user, as GET users/{id} answers it
    public class UserPrincipalDto : UsersByGroupDtoValue
    {
    }
}
