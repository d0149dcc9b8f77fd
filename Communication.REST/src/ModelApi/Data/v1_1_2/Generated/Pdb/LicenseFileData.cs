using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Contains all licensing information that is stored with the control.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class LicenseFileData: BaseModel {
		/// <summary>
		/// Describes what rights the user gets when the requested operation should be covered by any (valid) license.
		/// </summary>
		[JsonProperty("LicenseRole", Required = Required.Always)]
		public UserRole LicenseRole { get; set; }
		
		/// <summary>
		/// Flags the validity of the license. A valid license when contacting the device, grants the corresponding rights. If the license is invalid, a reason should be given at InvalidReason.
		/// </summary>
		[JsonProperty("IsValid", Required = Required.Always)]
		public bool IsValid { get; set; }
		
		/// <summary>
		/// Reason for invalidation of license.
		/// </summary>
		[JsonProperty("InvalidReason", Required = Required.Always)]
		public LicenseInvalidReason InvalidReason { get; set; }
		
		/// <summary>
		/// Full name of the user the license was granted to.
		/// </summary>
		[JsonProperty("UserFullName", Required = Required.Always)]
		public string UserFullName { get; set; }
		
		/// <summary>
		/// Occupation of the user the license was granted to.
		/// </summary>
		[JsonProperty("UserOccupation", Required = Required.Always)]
		public string UserOccupation { get; set; }
		
		/// <summary>
		/// ID of the license, used for tracking the license.
		/// </summary>
		[JsonProperty("UserId", Required = Required.Always)]
		public string UserId { get; set; }
		
		/// <summary>
		/// Company of the user the license was granted to.
		/// </summary>
		[JsonProperty("UserCompany", Required = Required.Always)]
		public string UserCompany { get; set; }
		
		/// <summary>
		/// Date the license was issued. Date format is yyyy-mm-dd.
		/// </summary>
		[JsonProperty("IssueDate", Required = Required.Always)]
		public string IssueDate { get; set; }
		
		/// <summary>
		/// Date the license expires after. Date format is yyyy-mm-dd.
		/// </summary>
		[JsonProperty("ExpiryDate", Required = Required.Always)]
		public string ExpiryDate { get; set; }
		
	}
}
