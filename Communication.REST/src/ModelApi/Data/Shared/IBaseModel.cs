namespace Communication.REST.ModelApi.Data.Shared
{

    using Newtonsoft.Json.Linq;
    using System;

    /// <summary>
    /// This interface is used to allow communication with the back end regardless of the protocol version.
    /// Every model which shall be used by the converter have to implement this interface.
    /// </summary>
    internal interface IBaseModel
    {

        /// <summary>
        /// Id lets the converter handle every model in the same way without knowing its concrete
        /// type.
        /// </summary>
        String Id
        {
            get;
            set;
        }

        /// <summary>
        /// Each model serialises itself, so callers never need to know the protocol version when
        /// building a request body.
        /// </summary>
        JObject ToJObject();

    }

}
