using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Describes a version change if the corresponding event has occured.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class VersionChange: BaseModel {
		/// <summary>
		/// Old version if it was available on the last processing run.
		/// </summary>
		[JsonProperty("OldVersion", Required = Required.Default)]
		public string OldVersion { get; set; }
		
		/// <summary>
		/// New actual version the control is running now.
		/// </summary>
		[JsonProperty("NewVersion", Required = Required.Default)]
		public string NewVersion { get; set; }
		
	}
}
