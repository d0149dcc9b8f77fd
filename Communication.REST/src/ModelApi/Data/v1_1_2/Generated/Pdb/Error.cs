using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>A record of an error.
	/// </summary>
	/// Supports processing of errors through three distinct events: occurence, ackknowledged and solved. An error stops being processed if it's solved at any time.
	/// <para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class Error: BaseModel {
		/// <summary>
		/// Describes the source of a message to further identify it. The client needs to know the language specific name for the origin which has to be appropriate for the context and situation. For channels this is formated using element/size syntax. (E.g. channel/48)
		/// </summary>
		[JsonProperty("ErrorKey")]
		public ErrorKey ErrorKey { get; set; }
		
		/// <summary>
		/// If yes then it is okay for a subsystem to restart or even shut off completely. This does not include a shutdown of the facility control itself. If not then an individual restart may be tried but does not guaranteed to work. Operators may be needed to step in and ackknowledge the problem and possilby make some adjustments before it's ttried again.
		/// </summary>
		[JsonProperty("IsSolved")]
		public bool IsSolved { get; set; }
		
		/// <summary>
		/// If yes then an operator has already acknoledged this problem.
		/// </summary>
		[JsonProperty("IsAcknowledged")]
		public bool IsAcknowledged { get; set; }
		
		/// <summary>
		/// Category of error description. Errors should always be accompanied with more detailed and verbose information to help resolve the issue.
		/// </summary>
		[JsonProperty("ErrorSeverity")]
		public ErrorSeverity ErrorSeverity { get; set; }
		
		/// <summary>
		/// The error was recorded at this time. Tme stamp is an absolute device running time in seconds.
		/// </summary>
		[JsonProperty("TimeStamp")]
		public ulong TimeStamp { get; set; }
		/// <summary>
		/// Free-text detail to go with ErrorSeverity. With Required.Default the key may be absent
		/// on read, and a null value is accepted, so callers must handle ErrorDescription being
		/// null. This is the only member of Error marked optional this way; the other properties
		/// carry no Required setting and keep their value-type defaults when the key is missing,
		/// for example false for IsSolved or 0 for TimeStamp.
		/// </summary>
		[JsonProperty("ErrorDescription", Required = Required.Default)]
		public string ErrorDescription { get; set; }
		
	}
}
