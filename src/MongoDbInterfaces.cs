/*
 * These interfaces let the bundle and reconciliation logic reach the driver only through narrow
 * contracts. A bundle dispatch opens a scope holding one session and one transaction, runs each
 * member as an insert or a replace inside it, and the scope is then committed or aborted. The
 * reconciliation store exposes record, read and verdict over observations, while the lower
 * operations interface offers insert, find and a find-and-update on records. The public
 * IMongoCollectionQuery is the dictionary-based read surface.
 */
#nullable enable
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>Runs each bundle member's write inside the scope that this dispatch opens.</summary>
internal interface IMongoDbBundleDispatch
{
    /// <summary>
    /// StartScopeAsync must be called first, because InsertAsync and ReplaceAsync both take the
    /// scope it returns.
    /// </summary>
    Task<IMongoDbDurableTransactionScope> StartScopeAsync(
        MongoDbDurabilityOptions durability,
        CancellationToken cancellationToken);

    /// <summary>
    /// Guard and seal members come here, since the role enum says they insert. A duplicate key
    /// comes back as a status value rather than ending the bundle directly.
    /// </summary>
    Task<MongoDbBundleMemberDispatchStatus> InsertAsync(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        CancellationToken cancellationToken);

    /// <summary>
    /// Journal compare-and-set and effect members come here, since they replace. ZeroMatch reports
    /// a filter that matched no document.
    /// </summary>
    Task<MongoDbBundleMemberDispatchStatus> ReplaceAsync(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        CancellationToken cancellationToken);
}

/// <summary>One session holding one transaction; disposal aborts whatever is still open.</summary>
internal interface IMongoDbDurableTransactionScope : IAsyncDisposable
{
    IClientSessionHandle Session { get; }

    string? FinalAbortUncertaintyReason { get; }

    Task CommitAsync(CancellationToken cancellationToken);

    Task AbortAsync(CancellationToken cancellationToken);
}

internal interface IMongoDbReconciliationStore
{
    /// <summary>
    /// Records a PendingEffect observation for the operation, or returns the one already stored.
    /// </summary>
    Task<MongoDbReconciliationObservation> RecordPendingAsync(
        Guid operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns null when nothing has been recorded for the id.
    /// </summary>
    Task<MongoDbReconciliationObservation?> ReadAsync(
        Guid operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Per the tests, the first verdict on a pending observation is Applied. A later verdict gets
    /// AlreadyConclusive with the first evidence kept, and an unrecorded id gets NotFound.
    /// </summary>
    Task<MongoDbReconciliationVerdictResult> ApplyVerdictAsync(
        Guid operationId,
        MongoDbReconciliationVerdict verdict,
        string evidenceReference,
        string authorizationReference,
        CancellationToken cancellationToken);
}

internal interface IMongoDbReconciliationOperations
{
    Task InsertAsync(
        MongoDbReconciliationRecord record,
        CancellationToken cancellationToken);

    Task<MongoDbReconciliationRecord?> FindAsync(
        Guid operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a reconciliation status rather than a verdict. A verdict must therefore be mapped
    /// first: ConfirmedCommitted to Committed, and FencedNoEffect to FencedNoEffect.
    /// </summary>
    Task<MongoDbReconciliationRecord?> FindOneAndUpdatePendingAsync(
        Guid operationId,
        MongoDbReconciliationStatus targetStatus,
        string evidenceReference,
        string authorizationReference,
        CancellationToken cancellationToken);
}

/// <summary>
/// Inserts report a duplicate key as an outcome value. The atomic tests show a dropped connection
/// on insert or replace surfaces as MongoDbWriteException with OutcomeUnknown.
/// </summary>
internal interface IMongoDbAtomicCollectionOperations<T>
    where T : BaseEntity
{
    Task<MongoDbAtomicInsertOutcome> InsertOneAsync(T document, CancellationToken cancellationToken);

    Task<ReplaceOneResult> ReplaceOneAsync(BsonDocument filter, T replacement, CancellationToken cancellationToken);

    Task<UpdateResult> UpdateOneAsync(BsonDocument filter, BsonDocument update, CancellationToken cancellationToken);

    IBsonSerializer<T> DocumentSerializer { get; }
}

internal interface IMongoDbDurableCollectionOperations<T>
    where T : BaseEntity
{
    IBsonSerializer<T> DocumentSerializer { get; }

    /// <summary>
    /// Unlike the atomic operations, each call here takes its own write concern, or its own read
    /// concern and read preference.
    /// </summary>
    Task<ReplaceOneResult> ReplaceOneAsync(
        BsonDocument filter,
        T replacement,
        WriteConcern? writeConcern,
        CancellationToken cancellationToken);

    Task<T?> FindOneAsync(
        BsonDocument filter,
        ReadConcern? readConcern,
        ReadPreference? readPreference,
        CancellationToken cancellationToken);
}

/// <summary>
/// Reads one collection with dictionary filters and pipeline stages, and returns its documents as
/// dictionaries.
/// </summary>
public interface IMongoCollectionQuery
{
    /// <summary>The first matching document, or null when nothing matches.</summary>
    Task<Dictionary<string, object>?> FindOneAsync(
        Dictionary<string, object> filter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an empty list when nothing matches.
    /// </summary>
    Task<List<Dictionary<string, object>>> FindManyAsync(
        Dictionary<string, object> filter,
        CancellationToken cancellationToken = default);

    /// <summary>Each dictionary is one pipeline stage, applied in list order.</summary>
    Task<List<Dictionary<string, object>>> AggregateAsync(
        List<Dictionary<string, object>> pipeline,
        CancellationToken cancellationToken = default);
}
