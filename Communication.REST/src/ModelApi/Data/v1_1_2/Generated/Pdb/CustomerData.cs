using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Holds additional customer specific data.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class CustomerData: BaseModel {
		/// <summary>
		/// Customer specific ID
		/// </summary>
		[JsonProperty("CustomerId", Required = Required.Always)]
		public string CustomerId { get; set; }
		
	}
}
