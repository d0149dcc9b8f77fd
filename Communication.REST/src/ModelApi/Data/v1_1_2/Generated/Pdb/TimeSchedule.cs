using System.Collections.Generic;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Represents a time frame-based schedule
	/// </summary>
	/// contains multiple time frame elements
	/// <para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class TimeSchedule: BaseModel {
		/// <summary>
		/// Marked Required.Always, so reading fails if the TimeFrames key is missing or null. An
		/// empty array is still accepted.
		/// </summary>
		[JsonProperty("TimeFrames", Required = Required.Always)]
		public System.Collections.Generic.ICollection<Generated.Pdb.TimeFrame> TimeFrames { get; set; }
		
	}
}
