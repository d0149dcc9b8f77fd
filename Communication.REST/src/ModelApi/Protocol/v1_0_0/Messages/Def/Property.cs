/*
 * Pairs an Accessor, naming a parent model ID and a member name, with an untyped value.
 */
namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def
{
    internal readonly struct Property
    {
        public Accessor Accessor { get; }

        public object Value { get; }


        public Property( Accessor accessor, object value )
        {
            Accessor = accessor;
            Value = value;
        }
    }
}
