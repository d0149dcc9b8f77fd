using System.Collections.Generic;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>A list of errors keys
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ErrorKeyList: BaseModel {
		/// <summary>
		/// When specifing error categories this contains the keys which might be empty or contain only _From..._ properties.
		/// </summary>
		[JsonProperty("ErrorKeys")]
		public System.Collections.Generic.ICollection<Generated.Pdb.ErrorKey> ErrorKeys { get; set; }
		
	}
}
