/*
 * Wraps one UserRole value so a role can be sent as a typed model object.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UserRoleDto : BaseModel
    {
        [JsonProperty("UserRole")]
        public UserRole UserRole { get; set; }
    }
}
