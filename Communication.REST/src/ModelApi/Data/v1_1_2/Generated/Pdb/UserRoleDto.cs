using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UserRoleDto
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UserRoleDto: BaseModel {
		/// <summary>
		/// Enum codes:
		/// <para>0x01: NotLoggedIn	Guests and any attempt to request data without a logged in user fall into this category.</para>
		/// <para>0x1D: Operate		The "normal" user of the facility. Can change basic settings of the control and view all local data.</para>
		/// <para>0x1E: Programmer	Can change all system settings and is allowed to upload and download configuration files to and from the control.</para>
		/// <para>0x1F: Technician	The person who is installing the control and setting it up for first use. Can change a lot more settings then Operate.</para>
		/// <para>0x6C: Wartung		The person who is performing maintenance tasks on the control. Could do as much as Technician.</para>
		/// <para>0x70: Service		Lowest ranked of the service users. May be allowed to change basic settings, but can never alter deeply system relevant settings.</para>
		/// <para>0x73: ServicePlus	Like Service, but allowed to change system settings which are essential to proper function.</para>
		/// <para>0x78: Supervisor	Higher ranked service user. Allowed to change hardware settings and run special operating modes.</para>
		/// <para>0x7E: Developer	Users with this privilege may access all possible data and change everything without any restrictions.</para>
		/// </summary>
		[JsonProperty("UserRole")]
		public UserRole UserRole { get; set; }
		
	}
}
