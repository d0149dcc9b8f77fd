using System.Collections.Generic;
using System.IO;
using System.Text;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Common.Util;
using Communication.Common.Data.Text;
using Facility.Db.Client.Api;
using LiteDB;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Keeps the requests in the LiteDB collection "requests"; the text id and the client info are stored as JSON. The
/// parameters (up to the 50 MiB of a file, more than a LiteDB document holds) are kept in the file storage and read
/// only by <see cref="GetById"/>: <see cref="GetAll"/> leaves <see cref="SerializedRequest.RequestParameters"/> null,
/// and <see cref="Update"/> leaves the stored parameters as they are.
/// </summary>
internal sealed class LiteDbRequestsRepository : IRequestsRepository
{
    private readonly LiteDatabase _database;
    private readonly ILiteCollection<SerializedRequest> _requests;

    public LiteDbRequestsRepository(LiteDbConnectionString connectionString)
    {
        var mapper = new BsonMapper();
        mapper.RegisterType<ITextId>(text => JsonSerializer.Serialize(text),
                                     bson => bson.IsNull ? null : JsonSerializer.Deserialize<ITextId>(bson.AsString));
        mapper.RegisterType<LegacyClientInfo>(info => info.ToJson(),
                                              bson => bson.IsNull ? null : LegacyClientInfo.FromJson(bson.AsString));
        mapper.Entity<SerializedRequest>().Ignore(x => x.RequestParameters);
        _database = new LiteDatabase(connectionString.ToString(), mapper);
        _requests = _database.GetCollection<SerializedRequest>("requests");
    }

    public SerializedRequest GetById(long id)
    {
        SerializedRequest request = _requests.FindById(id);
        if (request != null && _database.FileStorage.Exists(ParametersId(id)))
        {
            using var reader = new StreamReader(_database.FileStorage.OpenRead(ParametersId(id)), Encoding.UTF8);
            request.RequestParameters = reader.ReadToEnd();
        }

        return request;
    }

    public IEnumerable<SerializedRequest> GetAll() => _requests.FindAll();

    public long Add(SerializedRequest request)
    {
        long id = _requests.Insert(request).AsInt64;
        using var parameters = new MemoryStream(Encoding.UTF8.GetBytes(request.RequestParameters ?? string.Empty), false);
        _database.FileStorage.Upload(ParametersId(id), "parameters.json", parameters);
        return id;
    }

    public bool Update(SerializedRequest request) => _requests.Update(request);

    public bool Delete(long id)
    {
        _database.FileStorage.Delete(ParametersId(id));
        return _requests.Delete(id);
    }

    public void Dispose() => _database.Dispose();

    private static string ParametersId(long id) => "$/requests/" + id;
}
