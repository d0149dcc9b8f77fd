using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Represents a point of time
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class PointOfTime: BaseModel {
		/// <summary>
		/// Contains the hour value
		/// </summary>
		[JsonProperty("Hour", Required = Required.Always)]
		public int Hour { get; set; }
		
		/// <summary>
		/// Contains the minute value
		/// </summary>
		[JsonProperty("Min", Required = Required.Always)]
		public int Min { get; set; }
		
		/// <summary>
		/// Contains the weekday information
		/// </summary>
		[JsonProperty("WDay", Required = Required.Always)]
		public Weekdays WDay { get; set; }
		
	}
}
