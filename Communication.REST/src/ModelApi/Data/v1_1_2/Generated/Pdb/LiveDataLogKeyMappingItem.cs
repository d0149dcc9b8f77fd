using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>An individual key-value pair for the repeatedly occurring Channel Unique Names in Live Data
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class LiveDataLogKeyMappingItem: BaseModel {
		/// <summary>
		/// unique 32-bit key to lookup Channel Unique Name in Live Data
		/// </summary>
		[JsonProperty("Key", Required = Required.Always)]
		public int Key { get; set; }
		
		/// <summary>
		/// Full qualified C++ name of a channel, e.g. "ADC::FiringState::BurnEndTemperature"
		/// </summary>
		[JsonProperty("Value", Required = Required.Always)]
		public string Value { get; set; }
		
	}
}
