using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>Describes the reasond for a control config change.
	/// <para></para><para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ConfigChangeReason: BaseModel {
		
		
	}
}
