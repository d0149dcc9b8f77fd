using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Represents a single time frame within a schedule
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class TimeFrame: BaseModel {
		/// <summary>
		/// Start time for the time frame
		/// </summary>
		[JsonProperty("StartTime", Required = Required.Always)]
		public Generated.Pdb.PointOfTime StartTime { get; set; }
		
		/// <summary>
		/// Stop time for the time frame
		/// </summary>
		[JsonProperty("StopTime", Required = Required.Always)]
		public Generated.Pdb.PointOfTime StopTime { get; set; }
		
	}
}
