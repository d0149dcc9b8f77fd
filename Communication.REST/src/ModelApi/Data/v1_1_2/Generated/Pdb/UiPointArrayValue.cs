using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UiValue to represent an array of two-dimensional points
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiPointArrayValue: UiValue {
		/// <summary>
		/// The value
		/// </summary>
		[JsonProperty("Value", Required = Required.Always)]
		public Generated.Pdb.UiPointValues Value { get; set; }
		
	}
}
