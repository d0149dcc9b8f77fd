/*
 * Gets and stores protocol metadata per cache key, and sets a default country value.
 */
using Communication.Common.Caching;
using Communication.Common.Caching.MetaData;

namespace Visualization.App.Model.ProtocolMetaData;

interface IProtocolMetaDataModel {
    IProtocolMetaData GetMetaData(CacheKey key);
    void UpdateMetaData(CacheKey key, IProtocolMetaData metaData);

    void SetDefaultCountryValue(string country);
}
