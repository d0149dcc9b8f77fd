/*
 * Reads and upserts protocol metadata by cache key id, and is disposable.
 */
namespace Communication.Common.Caching.MetaData
{
    public interface IProtocolMetaDataDao : IDisposable
    {
        IProtocolMetaData GetMetaData(String cacheKeyId);

        Boolean Upsert(String cacheKeyId, IProtocolMetaData metaData);
    }
}
