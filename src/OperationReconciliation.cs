/*
 * Stores reconciliation observations in one collection, keyed by the operation Guid. Reads go to
 * the primary with a majority read concern, and writes use a majority write concern. Records are
 * inserted, looked up by id, and concluded through a conditional find-and-update that moves a
 * record out of PendingEffect at most once. The public records carry an observation and a verdict
 * built from that data.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

public sealed record MongoDbReconciliationObservation(
    Guid OperationId,
    MongoDbReconciliationStatus Status,
    DateTime CreatedAt,
    DateTime? ConcludedAt,
    string EvidenceReference,
    string AuthorizationReference);

public sealed record MongoDbReconciliationVerdictResult(
    MongoDbReconciliationVerdictOutcome Outcome,
    MongoDbReconciliationObservation Observation,
    string Reason);

/// <summary>
/// The constructor falls back to this same literal name if the attribute mapper returns null.
/// </summary>
[DbCollection("restme_reconciliation_observations")]
internal sealed class MongoDbReconciliationRecord
{
    /// <summary>
    /// Holds the value from MongoDbReconciliationIdentifier.From, not the Guid itself.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Stores the MongoDbReconciliationStatus value as an int, which matches the casts in the
    /// filter and update below.
    /// </summary>
    [BsonElement("observation_status")]
    public int ObservationStatus { get; set; }

    [BsonElement("created_at")]
    public DateTime CreatedAt { get; set; }

    [BsonElement("concluded_at")]
    public DateTime? ConcludedAt { get; set; }

    [BsonElement("evidence_reference")]
    public string EvidenceReference { get; set; }

    [BsonElement("authorization_reference")]
    public string AuthorizationReference { get; set; }
}

internal static class MongoDbReconciliationIdentifier
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. The same Guid always yields the same
    /// string, so lookups match the stored _id.
    /// </summary>
    internal static string From(Guid operationId) => operationId.ToString("N");
}

internal sealed class MongoDbReconciliationOperations
    : IMongoDbReconciliationOperations
{
    private readonly IMongoCollection<MongoDbReconciliationRecord> _collection;

    internal MongoDbReconciliationOperations(IMongoDatabase database)
    {
        var name = MongoDbAttributeMapper.GetCollectionName(
            typeof(MongoDbReconciliationRecord))
            ?? "restme_reconciliation_observations";
        // Writes use the majority concern from the durability dispatch, or WMajority when that
        // dispatch returns null.
        _collection = database.GetCollection<MongoDbReconciliationRecord>(name)
            .WithReadPreference(ReadPreference.Primary)
            .WithReadConcern(ReadConcern.Majority)
            .WithWriteConcern(
                MongoDbDurabilityDispatch.ResolveWriteConcern(
                    MongoDbDurabilityLevel.Majority) ?? WriteConcern.WMajority);
    }

    public Task InsertAsync(
        MongoDbReconciliationRecord record,
        CancellationToken cancellationToken) =>
        _collection.InsertOneAsync(record, null, cancellationToken);

    public Task<MongoDbReconciliationRecord?> FindAsync(
        Guid operationId,
        CancellationToken cancellationToken)
    {
        var identifier = MongoDbReconciliationIdentifier.From(operationId);
        // Returns null when no record exists for the operation.
        return _collection.Find(record => record.Id == identifier)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public Task<MongoDbReconciliationRecord?>
        FindOneAndUpdatePendingAsync(
            Guid operationId,
            MongoDbReconciliationStatus targetStatus,
            string evidenceReference,
            string authorizationReference,
            CancellationToken cancellationToken)
    {
        var identifier = MongoDbReconciliationIdentifier.From(operationId);
        // Matching requires PendingEffect, so only the first concluding call updates the record. Later
        // calls, and calls for a missing record, both return null.
        var filter = Builders<MongoDbReconciliationRecord>.Filter.And(
            Builders<MongoDbReconciliationRecord>.Filter
                .Eq(record => record.Id, identifier),
            Builders<MongoDbReconciliationRecord>.Filter.Eq(
                record => record.ObservationStatus,
                (int)MongoDbReconciliationStatus.PendingEffect));
        // Sets the status, both references and the server-side concluded timestamp (via
        // CurrentDate) in a single atomic update.
        var update = Builders<MongoDbReconciliationRecord>.Update
            .Set(
                record => record.ObservationStatus,
                (int)targetStatus)
            .Set(
                record => record.EvidenceReference,
                evidenceReference)
            .Set(
                record => record.AuthorizationReference,
                authorizationReference)
            .CurrentDate(record => record.ConcludedAt);
        // ReturnDocument.After returns the record with the concluded values, not the pending state
        // that was matched.
        return _collection.FindOneAndUpdateAsync(
            filter,
            update,
            new FindOneAndUpdateOptions<
                MongoDbReconciliationRecord>
            {
                ReturnDocument = ReturnDocument.After
            },
            cancellationToken);
    }
}
