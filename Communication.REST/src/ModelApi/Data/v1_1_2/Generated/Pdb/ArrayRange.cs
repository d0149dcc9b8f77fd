using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Access descriptor for an array element
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ArrayRange: BaseModel {
		/// <summary>
		/// inclusive
		/// </summary>
		[JsonProperty("Begin")]
		public uint Begin { get; set; }
		
		/// <summary>
		/// inclusive, must be greater or equal to Begin
		/// </summary>
		[JsonProperty("End")]
		public uint End { get; set; }
		
	}
}
