using System.Threading;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Public extension entry points for the multi-document durable write family.
/// </summary>
public static class MongoDbDurableExtensions
{
    /// <summary>
    /// Executes a durable bundle of writes through the default TorroZo.Restme.MongoDb
    /// database context.
    ///
    /// Requires a MongoDB deployment that supports multi-document transactions, such as a
    /// replica set or sharded cluster.
    /// </summary>
    public static Task<MongoDbBundleResult> ExecuteBundleAsync(
        this MongoDbAdapter adapter,
        MongoDbBundleRequest request,
        CancellationToken cancellationToken = default)
    {
        // A new dispatch is built over the adapter's database on every call, so no state carries
        // over between bundles.
        System.ArgumentNullException.ThrowIfNull(adapter);
        return MongoDbDurableBundleExecutor.ExecuteAsync(
            new MongoDbBundleDispatch(adapter.Database),
            request,
            cancellationToken);
    }

    /// <summary>
    /// Executes a durable bundle of writes through the default TorroZo.Restme.MongoDb
    /// centre.
    ///
    /// Requires a MongoDB deployment that supports multi-document transactions, such as a
    /// replica set or sharded cluster.
    /// </summary>
    public static Task<MongoDbBundleResult> ExecuteBundleAsync(
        this MongoDbCentre centre,
        MongoDbBundleRequest request,
        CancellationToken cancellationToken = default)
    {
        // The database is fetched from the centre on every call, so each bundle gets its own
        // dispatch.
        System.ArgumentNullException.ThrowIfNull(centre);
        return MongoDbDurableBundleExecutor.ExecuteAsync(
            new MongoDbBundleDispatch(centre.GetDatabase()),
            request,
            cancellationToken);
    }

    /// <summary>
    /// Records that an unresolved durable operation was observed by this surface.
    /// </summary>
    public static Task<MongoDbReconciliationObservation> RecordReconciliationObservationAsync(
        this MongoDbAdapter adapter,
        System.Guid operationId,
        CancellationToken cancellationToken = default)
    {
        // The operation id is passed through unchecked here, Guid.Empty included. A new store is
        // created for each call.
        System.ArgumentNullException.ThrowIfNull(adapter);
        return new MongoDbReconciliationStore(adapter.Database)
            .RecordPendingAsync(operationId, cancellationToken);
    }

    /// <summary>
    /// Records that an unresolved durable operation was observed by this surface.
    /// </summary>
    public static Task<MongoDbReconciliationObservation> RecordReconciliationObservationAsync(
        this MongoDbCentre centre,
        System.Guid operationId,
        CancellationToken cancellationToken = default)
    {
        // Same behaviour as the adapter overload, but over the centre's database.
        System.ArgumentNullException.ThrowIfNull(centre);
        return new MongoDbReconciliationStore(centre.GetDatabase())
            .RecordPendingAsync(operationId, cancellationToken);
    }

    /// <summary>
    /// Reads the retained observation for an unresolved durable operation.
    /// </summary>
    public static Task<MongoDbReconciliationObservation> ReadReconciliationObservationAsync(
        this MongoDbAdapter adapter,
        System.Guid operationId,
        CancellationToken cancellationToken = default)
    {
        // A new store is created per read, and the operation id is forwarded as given.
        System.ArgumentNullException.ThrowIfNull(adapter);
        return new MongoDbReconciliationStore(adapter.Database)
            .ReadAsync(operationId, cancellationToken);
    }

    /// <summary>
    /// Reads the retained observation for an unresolved durable operation.
    /// </summary>
    public static Task<MongoDbReconciliationObservation> ReadReconciliationObservationAsync(
        this MongoDbCentre centre,
        System.Guid operationId,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(centre);
        return new MongoDbReconciliationStore(centre.GetDatabase())
            .ReadAsync(operationId, cancellationToken);
    }

    /// <summary>
    /// Applies a restricted reconciliation verdict to an unresolved durable operation.
    /// </summary>
    public static Task<MongoDbReconciliationVerdictResult> ApplyReconciliationVerdictAsync(
        this MongoDbAdapter adapter,
        System.Guid operationId,
        MongoDbReconciliationVerdict verdict,
        string evidenceReference,
        string authorizationReference,
        CancellationToken cancellationToken = default)
    {
        // The evidence and authorization references are forwarded without checks, so null or blank
        // strings reach the store unchanged.
        System.ArgumentNullException.ThrowIfNull(adapter);
        return new MongoDbReconciliationStore(adapter.Database)
            .ApplyVerdictAsync(
                operationId,
                verdict,
                evidenceReference,
                authorizationReference,
                cancellationToken);
    }

    /// <summary>
    /// Applies a restricted reconciliation verdict to an unresolved durable operation.
    /// </summary>
    public static Task<MongoDbReconciliationVerdictResult> ApplyReconciliationVerdictAsync(
        this MongoDbCentre centre,
        System.Guid operationId,
        MongoDbReconciliationVerdict verdict,
        string evidenceReference,
        string authorizationReference,
        CancellationToken cancellationToken = default)
    {
        // Mirrors the adapter overload, so a verdict is applied identically through either entry
        // point.
        System.ArgumentNullException.ThrowIfNull(centre);
        return new MongoDbReconciliationStore(centre.GetDatabase())
            .ApplyVerdictAsync(
                operationId,
                verdict,
                evidenceReference,
                authorizationReference,
                cancellationToken);
    }
}
