/*
 * Carries a license holder's details, role and validity. All nine fields are Required.Always, so
 * JSON that lacks any of them or sets one to null throws during population, and InvalidReason must
 * be sent even when IsValid is true.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LicenseFileData : BaseModel
    {
        [JsonProperty("LicenseRole", Required = Required.Always)]
        public UserRole LicenseRole { get; set; }

        [JsonProperty("IsValid", Required = Required.Always)]
        public bool IsValid { get; set; }

        [JsonProperty("InvalidReason", Required = Required.Always)]
        public LicenseInvalidReason InvalidReason { get; set; }

        [JsonProperty("UserFullName", Required = Required.Always)]
        public string UserFullName { get; set; }

        [JsonProperty("UserOccupation", Required = Required.Always)]
        public string UserOccupation { get; set; }

        [JsonProperty("UserId", Required = Required.Always)]
        public string UserId { get; set; }

        [JsonProperty("UserCompany", Required = Required.Always)]
        public string UserCompany { get; set; }

        /// <summary>
        /// Issue and expiry dates are plain strings with no parsing or comparison here, so an
        /// expiry date before the issue date still passes.
        /// </summary>
        [JsonProperty("IssueDate", Required = Required.Always)]
        public string IssueDate { get; set; }

        [JsonProperty("ExpiryDate", Required = Required.Always)]
        public string ExpiryDate { get; set; }
    }
}
