/*
 * Defines the parameter messages: a set request, a read-by-ID request, and the change reply; two
 * of these carry a raw value made of a signed 16-bit number plus a string form.
 */
using System;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct SetParameterCall
    {
        //<! number (ID) of the parameter, which is to be changed

        public UInt16 ParamId;

        /// <summary>
        /// Held by value, so copying the call also copies its raw number and string reference.
        /// </summary>
        public ParameterValueRaw RawValue;

        public override string ToString()
        {
            // Prints the raw value's fields inline instead of calling its ToString, so the nested
            // type name is left out; a null StringValue prints as empty.
            return $"{nameof(SetParameterCall)} {{ {nameof(ParamId)}={ParamId}; RawValue={RawValue.Value}, RawStringValue={RawValue.StringValue} }}";
        }
    }

    internal struct ParameterByIdCall
    {
        public UInt16 ParamId;

        public override string ToString()
        {
            return $"{nameof(ParameterByIdCall)} {{ {nameof(ParamId)}={ParamId} }}";
        }
    }

    internal struct ParameterChangedReply
    {
        public UInt16 ParamId;

        public ParameterValueRaw RawValue;

        public override string ToString()
        {
            // This reply mirrors SetParameterCall's fields, so a reply can be matched to its
            // request by ParamId.
            return $"{nameof(ParameterChangedReply)} {{ ID={ParamId}, RawValue={RawValue.Value}, RawStringValue={RawValue.StringValue} }}";
        }
    }

    internal struct ParameterValueRaw
    {
        /// <summary>
        /// The number and the string are kept side by side, and neither one is derived from the
        /// other here.
        /// </summary>
        public Int16 Value;

        public String StringValue;

        public override string ToString()
        {
            return $"{nameof(ParameterValueRaw)} {{ RawValue={this.Value}, " +
                $"RawStringValue={this.StringValue} }}";
        }
    }
}
