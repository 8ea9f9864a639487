/*
 * Data shapes for managing users. UserDto is one user with a role. The two @odata wrappers hold
 * lists that the JSON returns under a value key. SaveAssignmentRequest carries the project
 * assignments for one principal.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Web;

namespace EnterpriseIQ.Web.Models
{
    public class UserDto
    {
        public string id{ get; set; }
        public string upn { get; set; }
        /// <summary>
        /// Role is PascalCase while its siblings are lowercase, so its JSON key is "Role" unless a
        /// camelCase resolver writes it as "role".
        /// </summary>
        public string Role { get; set; }
        public string displayName { get; set; }
    }

    public class EnterpriseAppObjectDto
    {
        [Newtonsoft.Json.JsonProperty("@odata.context")]
        public string odatacontext { get; set; }
        public List<Value> value { get; set; }
    }

    public class UsersByGroupDto
    {
        [Newtonsoft.Json.JsonProperty("@odata.context")]
        public string odatacontext { get; set; }
        public List<UsersByGroupDtoValue> value { get; set; }
    }
    public class SaveAssignmentRequest
    {
        public string id { get; set; }
        public string principalId { get; set; }
        public string principalType { get; set; }
        public string upn { get; set; }
        /// <summary>
        /// Project ids to pair with the principal named by principalId.
        /// </summary>
        public List<string> assignedProjectIds { get; set; }
        public List<UsersByGroupDtoValue> groupUsersList { get; set; }
    }
}
