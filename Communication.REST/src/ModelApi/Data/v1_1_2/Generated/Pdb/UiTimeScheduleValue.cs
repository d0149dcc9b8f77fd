using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>UiValue to represent a TimeScheduleValue
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class UiTimeScheduleValue: UiValue {
		/// <summary>
		/// The value
		/// </summary>
		[JsonProperty("Value")]
		public Generated.Pdb.TimeSchedule Value { get; set; }
		
	}
}
