/*
 * Keeps operator data per cache key id in one LiteDB collection. Upsert serializes the object by
 * its runtime type and stores it under the key; GetMetaData maps a found document back to a
 * ProtocolMetaData, or returns null when the key is absent. The database opens in the constructor
 * and stays open until Dispose.
 */
using Common.Util;
using Communication.Common.Caching.MetaData;
using LiteDB;

namespace Visualization.App.Model.ProtocolMetaData;

/// <summary>
/// Keeps the operator data of all boilers in one LiteDB file, one document per cache key id.
/// </summary>
internal sealed class ProtocolMetaDataDao : IProtocolMetaDataDao
{
    private const string COLLECTION_NAME = "metadata";

    private readonly LiteDatabase _database;

    public ProtocolMetaDataDao(LiteDbConnectionString connectionString)
    {
        _database = new LiteDatabase(connectionString.ToString());
    }

    public IProtocolMetaData GetMetaData(string cacheKeyId)
    {
        BsonDocument document = _database.GetCollection(COLLECTION_NAME).FindById(cacheKeyId);
        return document == null ? null : BsonMapper.Global.ToObject<ProtocolMetaData>(document);
    }

    public bool Upsert(string cacheKeyId, IProtocolMetaData metaData)
    {
        BsonDocument document = BsonMapper.Global.ToDocument(metaData.GetType(), metaData);
        // Setting the id after mapping makes the cache key the document id, so a second Upsert
        // with the same key replaces the first document.
        document["_id"] = cacheKeyId;
        return _database.GetCollection(COLLECTION_NAME).Upsert(document);
    }

    public void Dispose()
    {
        _database.Dispose();
    }
}
