/*
 * Wraps one typed MongoDB collection so durable code can replace or find a single document using a
 * raw BSON filter and optional per-call concerns. When a concern is given, each call derives a
 * reconfigured handle, leaving the stored collection as it was.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Concrete collection per-call surface for one typed collection.
/// </summary>
internal sealed class MongoDbDurableCollectionOperations<T> : IMongoDbDurableCollectionOperations<T>
    where T : BaseEntity
{
    private readonly IMongoCollection<T> _collection;

    internal MongoDbDurableCollectionOperations(IMongoCollection<T> collection)
    {
        _collection = collection;
    }

    public IBsonSerializer<T> DocumentSerializer => _collection.DocumentSerializer;

    public Task<ReplaceOneResult> ReplaceOneAsync(
        BsonDocument filter,
        T replacement,
        WriteConcern? writeConcern,
        CancellationToken cancellationToken)
    {
        // A null write concern keeps the collection's own setting. No ReplaceOptions are passed,
        // so the replace does not upsert, and a filter that matches nothing shows up as zero
        // matched in the result.
        var target = writeConcern is null ? _collection : _collection.WithWriteConcern(writeConcern);
        return target.ReplaceOneAsync(
            new BsonDocumentFilterDefinition<T>(filter),
            replacement,
            cancellationToken: cancellationToken);
    }

    public Task<T?> FindOneAsync(
        BsonDocument filter,
        ReadConcern? readConcern,
        ReadPreference? readPreference,
        CancellationToken cancellationToken)
    {
        IMongoCollection<T> target = _collection;
        if (readConcern is not null) { target = target.WithReadConcern(readConcern); }
        if (readPreference is not null) { target = target.WithReadPreference(readPreference); }
        // Read concern and read preference are applied independently, and either can be null.
        // FirstOrDefaultAsync yields null when nothing matches the filter.
        return target.Find(new BsonDocumentFilterDefinition<T>(filter)).FirstOrDefaultAsync(cancellationToken);
    }
}
