using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UI Value
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiValue: UiBase {
		/// <summary>
		/// True when the client may change the value. With no Required setting, a missing key
		/// leaves it false, so the value is read-only by default.
		/// </summary>
		[JsonProperty("Editable")]
		public bool Editable { get; set; }
		
		/// <summary>
		/// Full qualified C++ name of a channel
		/// </summary>
		/// e.g. "ADC::FiringState::BurnEndTemperature"
		[JsonProperty("FullName", NullValueHandling = NullValueHandling.Ignore)]
		public string FullName { get; set; }
		
	}
}
