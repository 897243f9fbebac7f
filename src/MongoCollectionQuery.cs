/*
 * Each call converts a plain dictionary filter, or each stage of a list, to a BsonDocument, runs
 * it through the driver against the one held collection, and converts every returned BsonDocument
 * back with ToDictionary. The collection handle is the only state and is never reassigned, so the
 * methods are independent and can be called in any order.
 */
#nullable enable
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Dictionary reads over one untyped collection: filter keys are stored element names, nested
/// dictionaries and lists become documents and arrays, and each result document comes back as a
/// dictionary.
/// </summary>
internal sealed class MongoCollectionQuery : IMongoCollectionQuery
{
    private readonly IMongoCollection<BsonDocument> _collection;

    internal MongoCollectionQuery(IMongoCollection<BsonDocument> collection)
    {
        // Rejecting null here means the read methods never see a missing collection.
        ArgumentNullException.ThrowIfNull(collection);
        _collection = collection;
    }

    public async Task<Dictionary<string, object>?> FindOneAsync(
        Dictionary<string, object> filter,
        CancellationToken cancellationToken = default)
    {
        // With no match, FirstOrDefaultAsync yields null, and the ?. passes that on as a null
        // dictionary. With no sort given, "first" is whatever order the server returns.
        var document = await _collection.Find(new BsonDocument(filter))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        return document?.ToDictionary();
    }

    public async Task<List<Dictionary<string, object>>> FindManyAsync(
        Dictionary<string, object> filter,
        CancellationToken cancellationToken = default)
    {
        var documents = await _collection.Find(new BsonDocument(filter))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // An empty match gives an empty list, not null. ConvertAll keeps the server's result
        // order.
        return documents.ConvertAll(document => document.ToDictionary());
    }

    public async Task<List<Dictionary<string, object>>> AggregateAsync(
        List<Dictionary<string, object>> pipeline,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        // Each stage dictionary becomes one BsonDocument, so an empty list becomes an empty
        // pipeline that returns every document.
        var stages = PipelineDefinition<BsonDocument, BsonDocument>.Create(
            pipeline.ConvertAll(stage => new BsonDocument(stage)));
        // AggregateAsync yields a cursor, which is why there are two awaits: the first opens the
        // cursor and the second drains all results into memory.
        var documents = await (await _collection.AggregateAsync(stages, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return documents.ConvertAll(document => document.ToDictionary());
    }
}
