using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UI Descriptor base class
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiBase: BaseModel {
		/// <summary>
		/// Datatype to describe the user interface objects
		/// </summary>
		[JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
		public string Type { get; set; }
		
	}
}
