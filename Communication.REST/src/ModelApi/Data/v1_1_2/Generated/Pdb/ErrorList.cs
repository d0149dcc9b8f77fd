using System.Collections.Generic;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>A list of errors
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ErrorList: BaseModel {
		/// <summary>
		/// When specifing error categories this contains the keys which might be empty or contain only _From..._ properties.
		/// </summary>
		[JsonProperty("Errors")]
		public System.Collections.Generic.ICollection<Generated.Pdb.Error> Errors { get; set; }
		
	}
}
