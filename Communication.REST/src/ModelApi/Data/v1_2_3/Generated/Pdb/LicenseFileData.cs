/*
 * Describes a license: the granted role, validity and reason, the holder's name, occupation, id
 * and company, and the issue and expiry dates.
 */
using Newtonsoft.Json;
using System;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    /// <summary>
    /// Every property is Required.Always. A payload that misses any of the nine, or gives null for
    /// one, fails deserialization with an exception.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LicenseFileData : BaseModel
    {
        [JsonProperty("LicenseRole", Required = Required.Always)]
        public UserRole LicenseRole { get; set; }
        [JsonProperty("IsValid", Required = Required.Always)]
        public bool IsValid { get; set; }
        /// <summary>
        /// Required even when IsValid is true, so the payload must still send a value.
        /// </summary>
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
        /// Both dates are plain strings, and no format is parsed or compared here.
        /// </summary>
        [JsonProperty("IssueDate", Required = Required.Always)]
        public string IssueDate { get; set; }
        [JsonProperty("ExpiryDate", Required = Required.Always)]
        public string ExpiryDate { get; set; }
    }
}
