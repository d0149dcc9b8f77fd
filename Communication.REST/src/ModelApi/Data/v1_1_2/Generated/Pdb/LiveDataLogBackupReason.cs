using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Additional information on the causes of the log backup. Only one item present indicates which cause occured for the backup to be stopped.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class LiveDataLogBackupReason: BaseModel {
		/// <summary>
		/// Configuration change has caused the backup of live data log.
		/// </summary>
		[JsonProperty("ConfigChanged", Required = Required.Default)]
		public Generated.Pdb.ConfigChangeReason ConfigChanged { get; set; }
		
		/// <summary>
		/// A critical error occured that stopped the backup of live data log.
		/// </summary>
		[JsonProperty("CriticalErrorOccurred", Required = Required.Default)]
		public Generated.Pdb.Error CriticalErrorOccurred { get; set; }
		
		/// <summary>
		/// A software or firmware version change caused the backup of live data log.
		/// </summary>
		[JsonProperty("VersionChanged", Required = Required.Default)]
		public Generated.Pdb.VersionChange VersionChanged { get; set; }
		
	}
}
