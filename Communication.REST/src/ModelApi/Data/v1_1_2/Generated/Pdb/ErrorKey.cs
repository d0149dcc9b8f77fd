using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Identifier of errors
	/// </summary>
	/// Supports structured groups, individual errors and filters.
	/// 
	/// Lists relevant errors of:.
	/// <para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ErrorKey: BaseModel {
		/// <summary>
		/// Origin of error describes what element generated an error.
		/// </summary>
		[JsonProperty("ErrorOrigin", Required = Required.Default)]
		public string ErrorOrigin { get; set; }
		
		/// <summary>
		/// Error group identifier from ErrorGroup enumeration
		/// </summary>
		[JsonProperty("ErrorGroup")]
		public ErrorGroup ErrorGroup { get; set; }
		
		/// <summary>
		/// Error identifier 
		/// </summary>
		[JsonProperty("ErrorId")]
		public int ErrorId { get; set; }
		
	}
}
