using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>MetaData that is added to file exports as an extra file. This is meant to have additional or important system data added to exported files.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class FileExportMetaData: BaseModel {
		/// <summary>
		/// Time stamp the file was exported at as an ISO8601 time String (https://en.wikipedia.org/wiki/ISO_8601). F.e.: 2020-06-25T06:48:20.756Z
		/// </summary>
		[JsonProperty("ExportTimeStamp", Required = Required.Always)]
		public string ExportTimeStamp { get; set; }
		
		/// <summary>
		/// The job number of the facility if set.
		/// </summary>
		[JsonProperty("JobNumber", Required = Required.Default)]
		public string JobNumber { get; set; }
		
		/// <summary>
		/// Optional block of customer-specific data. It may be absent or null here, but once it is
		/// present, its CustomerId is Required.Always and reading fails without it. The other
		/// Required.Default fields of this class are plain strings and may simply be null.
		/// </summary>
		[JsonProperty("CustomerData", Required = Required.Default)]
		public Generated.Pdb.CustomerData CustomerData { get; set; }
		
		/// <summary>
		/// The facility ID (can be set via control settings).
		/// </summary>
		[JsonProperty("FacilityId", Required = Required.Default)]
		public string FacilityId { get; set; }
		
		/// <summary>
		/// The Belsavia given ID (fixed serial number).
		/// </summary>
		[JsonProperty("BelsaviaId", Required = Required.Default)]
		public string BelsaviaId { get; set; }
		
	}
}
