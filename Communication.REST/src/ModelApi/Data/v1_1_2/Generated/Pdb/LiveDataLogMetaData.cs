using System.Collections.Generic;
using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>
	/// Metadata of a live data log export. It inherits the fields of FileExportMetaData, so
	/// ExportTimeStamp stays Required.Always here too. StartTimeStamp, StopTimeStamp and Backup are
	/// Required.Always, and the remaining fields may be missing or null.
	/// </summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class LiveDataLogMetaData: FileExportMetaData {
		/// <summary>
		/// (Semantic) Version of the file format.
		/// </summary>
		[JsonProperty("Version", Required = Required.Default)]
		public string Version { get; set; }
		
		/// <summary>
		/// Indicates what Timestamps are utilized in the log entries.
		/// </summary>
		[JsonProperty("LogEntryTimestampType", Required = Required.Default)]
		public string LogEntryTimestampType { get; set; }
		
		/// <summary>
		/// Timestamp format used in log entries
		/// </summary>
		[JsonProperty("LogEntryTimestampFormat", Required = Required.Default)]
		public string LogEntryTimestampFormat { get; set; }
		
		/// <summary>
		/// The Timestamp of the first entry in the log. Format is for example "2022-01-12T10:32:32Z"
		/// </summary>
		[JsonProperty("StartTimeStamp", Required = Required.Always)]
		public string StartTimeStamp { get; set; }
		
		/// <summary>
		/// The Timestamp of the last entry in the log. Format is for example "2022-02-12T16:11:28Z"
		/// </summary>
		[JsonProperty("StopTimeStamp", Required = Required.Always)]
		public string StopTimeStamp { get; set; }
		
		/// <summary>
		/// Indicates “Organization” relationship of entries in log. If true: subsequent log entries have data that are all neighbors to one another. Precise definition and actual size are defined by control implementation (it will be reasonably define the semantic)
		/// </summary>
		[JsonProperty("Backup", Required = Required.Always)]
		public bool Backup { get; set; }
		
		/// <summary>
		/// Cause of the log backup. Only one of its members is expected to be set. It is
		/// Required.Default, so it may be absent or null even when Backup is true, and callers must
		/// check for null before using it.
		/// </summary>
		[JsonProperty("BackupReason", Required = Required.Default)]
		public Generated.Pdb.LiveDataLogBackupReason BackupReason { get; set; }
		
		/// <summary>
		/// Strings occur multiple times in Live Data, containing the string at each occurrence would be inefficient, so strings that occur more than once are put in the key mapping, the keys are used in the log instead and need to be mapped back for use
		/// </summary>
		[JsonProperty("KeyMapping", Required = Required.Default)]
		public System.Collections.Generic.ICollection<Generated.Pdb.LiveDataLogKeyMappingItem> KeyMapping { get; set; }
		
	}
}
