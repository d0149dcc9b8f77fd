using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def
{
    /// <summary>
    /// Represents the <see cref="ModelApiStringBuilderProperty"/> of a model instance.
    /// </summary>
    internal readonly struct Accessor
    {
        /// <summary>
        /// Gets the ID of the parent model that declares this member.
        /// </summary>
        public string ParentId { get; }

        /// <summary>
        /// Gets the member name to identify the exact <see cref="ModelApiStringBuilderProperty"/> of the model instance.
        /// </summary>
        public string MemberName { get; }


        /// <summary>
        /// Neither value is checked, so either one may be null.
        /// </summary>
        public Accessor(string parentId, string memberName)
        {
            ParentId = parentId;
            MemberName = memberName;
        }


        public override string ToString()
        {
            // Renders the struct as indented JSON of its public properties, ParentId and
            // MemberName.
            return JsonConvert.SerializeObject(this, Formatting.Indented );
        }

    }
}
