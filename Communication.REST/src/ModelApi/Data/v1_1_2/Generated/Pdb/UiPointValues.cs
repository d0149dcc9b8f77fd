using System.Collections.Generic;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UiValue to represent multiple two-dimensional points
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiPointValues: UiValue {
		/// <summary>
		/// Points
		/// </summary>
		[JsonProperty("Points", Required = Required.Always)]
		public System.Collections.Generic.ICollection<Generated.Pdb.UiPointValue> Points { get; set; }
		
	}
}
