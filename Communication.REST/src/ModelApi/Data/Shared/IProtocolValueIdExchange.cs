/*
 * Exposes a read-only, two-way mapping between protocol value ids and names, and turns value names
 * into dynamic value ids.
 */
namespace Communication.REST.ModelApi.Data.Shared
{

    using global::Common.Data;
    using System.Collections.Generic;

    internal interface IProtocolValueIdExchange
    {

        BidirectionalMap<string, string> ProtocolValueIdToNameMapping
        {
            get;
        }

        List<string> GetDynamicValueIds(IEnumerable<string> valueNames);

    }

}
