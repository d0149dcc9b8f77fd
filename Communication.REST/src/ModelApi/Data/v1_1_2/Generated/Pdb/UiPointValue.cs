using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UiValue to represent a Point
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiPointValue: UiValue {
		/// <summary>
		/// X coordinate of point
		/// </summary>
		[JsonProperty("X", Required = Required.Always)]
		public double X { get; set; }
		
		/// <summary>
		/// Y coordinate of point
		/// </summary>
		[JsonProperty("Y", Required = Required.Always)]
		public double Y { get; set; }
		
	}
}
