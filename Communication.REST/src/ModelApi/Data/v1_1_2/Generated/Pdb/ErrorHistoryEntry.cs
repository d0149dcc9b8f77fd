using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>An individual record in the history of error events
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ErrorHistoryEntry: BaseModel {
		/// <summary>
		/// Time of occurence in seconds since device startup. (Device uptime)
		/// </summary>
		[JsonProperty("TimeStamp")]
		public ulong TimeStamp { get; set; }
		
		/// <summary>
		/// Individual events that pertain to an error. Events which restate errors typically are not present in the history.
		/// </summary>
		[JsonProperty("ErrorEvent")]
		public ErrorEvent ErrorEvent { get; set; }
		
		/// <summary>
		/// Datum to identify and describe the error item
		/// </summary>
		[JsonProperty("Error")]
		public Error Error { get; set; }
		
	}
}
