/*
 * Wraps one MongoDB client session holding a single transaction, and tracks whether a commit was
 * attempted or succeeded, whether an abort completed, and whether the scope was disposed.
 * StartAsync opens the session and starts the transaction with options resolved from the
 * durability settings. CommitAsync and AbortAsync each act at most once and guard against each
 * other. DisposeAsync aborts a still-open transaction within a bounded time budget and disposes
 * the session. Failures during disposal are not thrown: they are recorded and exposed through
 * FinalAbortUncertaintyReason.
 */
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

internal sealed class MongoDbDurableTransactionScope :
    IMongoDbDurableTransactionScope,
    IAsyncDisposable
{
    /// <summary>
    /// Limits the cleanup abort in DisposeAsync when the constructor is given no budget.
    /// </summary>
    private static readonly TimeSpan DefaultCleanupAbortBudget =
        TimeSpan.FromSeconds(5);
    private readonly IClientSessionHandle _session;
    private readonly MongoDbDurabilityOptions _durability;
    private readonly TimeSpan _cleanupAbortBudget;
    /// <summary>
    /// Set before the commit call is awaited, so a commit that throws or is cancelled still closes
    /// the scope: AbortAsync then does nothing and DisposeAsync skips its abort.
    /// </summary>
    private bool _commitAttempted;
    private bool _committed;
    private bool _abortCompleted;
    private bool _disposed;
    /// <summary>
    /// Only DisposeAsync sets this flag and _finalAbortReason; until then
    /// FinalAbortUncertaintyReason returns null.
    /// </summary>
    private bool _finalAbortUncertain;
    private string? _finalAbortReason;

    internal MongoDbDurableTransactionScope(
        IClientSessionHandle session,
        MongoDbDurabilityOptions durability,
        TimeSpan? cleanupAbortBudget = null)
    {
        _session = session;
        _durability = durability;
        _cleanupAbortBudget = cleanupAbortBudget ?? DefaultCleanupAbortBudget;
    }

    /// <summary>
    /// Any one flag closes the scope; for example, a failed commit leaves only _commitAttempted
    /// set, and IsOpen is then false.
    /// </summary>
    public bool IsOpen =>
        !_commitAttempted && !_committed && !_abortCompleted && !_disposed;

    public string? FinalAbortUncertaintyReason =>
        _finalAbortUncertain ? _finalAbortReason : null;

    internal static async Task<MongoDbDurableTransactionScope> StartAsync(
        IMongoClient client,
        MongoDbDurabilityOptions durability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(durability);
        cancellationToken.ThrowIfCancellationRequested();
        var session = await client.StartSessionAsync(
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        try
        {
            session.StartTransaction(
                MongoDbDurabilityDispatch.ResolveTransactionOptions(durability));
        }
        catch
        {
            // The caller never receives a scope when starting the transaction fails, so the
            // session is disposed here before the exception is rethrown.
            session.Dispose();
            throw;
        }
        return new MongoDbDurableTransactionScope(session, durability);
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(
                MongoDbDurableTransactionScope));
        if (_commitAttempted)
            throw new InvalidOperationException(
                "The scoped transaction commit was already attempted.");
        if (_abortCompleted)
            throw new InvalidOperationException(
                "The scoped transaction was already aborted.");
        cancellationToken.ThrowIfCancellationRequested();
        // Because this flag is set before the await, a second CommitAsync throws instead of
        // retrying, even if the first commit failed.
        _commitAttempted = true;
        await _session.CommitTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        _committed = true;
    }

    public async Task AbortAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(
                MongoDbDurableTransactionScope));
        if (_committed)
            throw new InvalidOperationException(
                "The scoped transaction was already committed.");
        // After a commit attempt the outcome is left as the server decided, and a repeated abort
        // returns quietly.
        if (_commitAttempted || _abortCompleted)
            return;
        cancellationToken.ThrowIfCancellationRequested();
        await _session.AbortTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        _abortCompleted = true;
        // If cancellation arrives while an abort still succeeds, the abort stays recorded as
        // completed, but the caller still gets OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // Read before _disposed is set, because IsOpen checks _disposed and would otherwise always
        // be false here.
        var shouldAbort = IsOpen;
        _disposed = true;
        try
        {
            // Skips the abort when the session reports no active transaction.
            if (shouldAbort && _session.IsInTransaction)
            {
                try
                {
                    using var cleanupBudget = new CancellationTokenSource(
                        _cleanupAbortBudget);
                    await _session.AbortTransactionAsync(cleanupBudget.Token)
                        .ConfigureAwait(false);
                    // An abort that returns only after the budget has expired is treated as
                    // unconfirmed.
                    cleanupBudget.Token.ThrowIfCancellationRequested();
                }
                catch
                {
                    // Every abort failure is swallowed here so disposal never throws; it is only
                    // recorded.
                    _finalAbortUncertain = true;
                    _finalAbortReason =
                        "Scoped transaction disposal abort was not confirmed.";
                }
            }
        }
        finally
        {
            try
            {
                // Placed in finally so the session is disposed even if the abort path throws
                // unexpectedly.
                _session.Dispose();
            }
            catch (Exception)
            {
                _finalAbortUncertain = true;
                // The ??= keeps the abort failure reason when both the abort and the disposal
                // failed.
                _finalAbortReason ??=
                    "Scoped transaction session disposal did not complete.";
            }
        }
    }

    /// <summary>
    /// Exposes the session so other operations can run inside this transaction.
    /// </summary>
    public IClientSessionHandle Session => _session;
}
