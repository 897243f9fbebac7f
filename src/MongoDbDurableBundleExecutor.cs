/*
 * Runs a bundle of document writes as one MongoDB transaction. It validates the request, opens a
 * transaction scope through the dispatch, writes each member inside that scope, then commits. The
 * first member that is not acknowledged stops the run, aborts the scope and yields Conflict or
 * Unknown, and a failed commit yields Unknown. The scope is disposed before the result is
 * returned, and an abort uncertainty the scope reports afterwards can turn a Conflict into
 * Unknown. Once the scope is open, most failures are returned as result statuses rather than
 * thrown.
 */
#nullable enable
using System;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Opens the bundle transaction scopes and commits them, without turning driver text
/// into public status.
/// </summary>
internal static class MongoDbDurableBundleExecutor
{
    /// <summary>
    /// These are fixed reason texts for results, so callers receive these phrases rather than
    /// driver exception messages. When an abort is not acknowledged, the cleanup text is appended
    /// after one of the other reasons.
    /// </summary>
    private const string ReasonGuardDuplicate = "Guard record already present.";
    private const string ReasonSealDuplicate = "Release seal already present.";
    private const string ReasonStaleVersion = "Journal version did not match.";
    private const string ReasonEffectZeroMatch = "Effect record did not match.";
    private const string ReasonMemberUnknown = "Member write outcome unknown.";
    private const string ReasonCommitUnknown = "Commit outcome unknown.";
    private const string ReasonCleanupUncertain = "Cleanup abort acknowledgement not received.";

    internal static async System.Threading.Tasks.Task<MongoDbBundleResult> ExecuteAsync(
        IMongoDbBundleDispatch dispatch,
        MongoDbBundleRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(dispatch);
        if (request is null) { throw new System.ArgumentNullException(nameof(request)); }
        // nameof(request.Members) evaluates to "Members", so that is the parameter name this
        // exception reports.
        if (request.Members is null) { throw new System.ArgumentNullException(nameof(request.Members)); }
        if (request.Members.Count == 0)
        {
            throw new System.ArgumentException(
                "A bundle must contain at least one member.", nameof(request));
        }
        System.ArgumentNullException.ThrowIfNull(request.Durability);

        // Every member is checked before any scope opens, so a bad entry at any index throws
        // without touching the database.
        for (var index = 0; index < request.Members.Count; index++)
        {
            var entry = request.Members[index];
            if (entry is null)
            {
                throw new System.ArgumentException(
                    $"Bundle member at index {index} must not be null.",
                    nameof(request));
            }

            // The record is read by reflection from a property named Record. A member type without
            // that property, or one whose value is not a BaseEntity, is treated like a null record
            // and rejected.
            var record = entry.GetType().GetProperty("Record")?.GetValue(entry) as BaseEntity;
            if (record is null || record.Id.IsEmpty)
            {
                throw new System.ArgumentException(
                    $"Bundle member at index {index} must carry a record with a non-empty identity.",
                    nameof(request));
            }

            // Only JournalCas members need a version property name, which is also found by
            // reflection. A missing, empty or whitespace-only name is rejected.
            if (entry.Role == MongoDbBundleMemberRole.JournalCas &&
                string.IsNullOrWhiteSpace(entry.GetType().GetProperty("VersionProperty")?.GetValue(entry) as string))
            {
                throw new System.ArgumentException(
                    $"Bundle journal member at index {index} must name a version property.",
                    nameof(request));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The surface reflects only the requested write level and is built before the scope opens,
        // so every result below carries this same instance.
        var surface = MongoDbDurabilityDispatch.CreateWriteSurface(request.Durability.WriteLevel);

        IMongoDbDurableTransactionScope scope;
        // Cancellation and already-mapped write exceptions pass through unchanged. Any other start
        // failure is classified, and unless it counts as cancellation before dispatch, it is
        // replaced by a ProviderFailure exception that carries none of the driver's text.
        try
        {
            scope = await dispatch.StartScopeAsync(request.Durability, cancellationToken).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (MongoDbWriteException)
        {
            throw;
        }
        catch (System.Exception cause)
        {
            if (MongoDbDriverFailureMap.ClassifySessionStart(cause) ==
                MongoDbDriverFailureClass.PreDispatchCancellation)
            {
                throw;
            }
            throw new MongoDbWriteException(MongoDbWriteFailure.ProviderFailure);
        }

        MongoDbBundleResult result;
        // The scope is disposed when the members and commit finish, whatever the outcome. Its
        // final abort state is read only after that disposal.
        await using (scope.ConfigureAwait(false))
        {
            result = await RunMembersAndCommitAsync(dispatch, scope, request, surface, cancellationToken)
                .ConfigureAwait(false);
        }

        // For example, a Conflict with reason "Journal version did not match." and a final
        // uncertainty reason X becomes Unknown, with both texts joined by a space. A Confirmed
        // result is left unchanged even if X is set.
        var finalUncertaintyReason = scope.FinalAbortUncertaintyReason;
        if (finalUncertaintyReason is not null &&
            (result.Status == MongoDbBundleOutcomeStatus.Conflict ||
             result.Status == MongoDbBundleOutcomeStatus.Unknown))
        {
            result = new MongoDbBundleResult(
                Status: MongoDbBundleOutcomeStatus.Unknown,
                FailedMember: result.FailedMember,
                Surface: surface,
                Reason: result.Reason is null
                    ? finalUncertaintyReason
                    : result.Reason + " " + finalUncertaintyReason);
        }

        return result;
    }

    /// <summary>
    /// Drives the members and the commit inside an owned scope.
    /// </summary>
    private static async System.Threading.Tasks.Task<MongoDbBundleResult> RunMembersAndCommitAsync(
        IMongoDbBundleDispatch dispatch,
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleRequest request,
        MongoDbDurabilitySurface surface,
        System.Threading.CancellationToken cancellationToken)
    {
        // Members run strictly in list order, each awaiting the previous one. The first member
        // that is not acknowledged returns early, so later members are never dispatched.
        for (var index = 0; index < request.Members.Count; index++)
        {
            var member = request.Members[index];
            try
            {
                // GuardFirstWrite and ReleaseSeal members are inserts; every other role,
                // JournalCas included, goes through replace.
                var status = member.Role switch
                {
                    MongoDbBundleMemberRole.GuardFirstWrite =>
                        await dispatch.InsertAsync(scope, member, cancellationToken).ConfigureAwait(false),
                    MongoDbBundleMemberRole.ReleaseSeal =>
                        await dispatch.InsertAsync(scope, member, cancellationToken).ConfigureAwait(false),
                    _ =>
                        await dispatch.ReplaceAsync(scope, member, cancellationToken).ConfigureAwait(false)
                };

                switch (status)
                {
                    case MongoDbBundleMemberDispatchStatus.Acknowledged:
                        break;
                    // A duplicate key gives the seal reason only for ReleaseSeal members; any
                    // other role, even one written by replace, gets the guard reason.
                    case MongoDbBundleMemberDispatchStatus.DuplicateKey:
                        return await AbortWithConflictAsync(
                            scope,
                            surface,
                            index,
                            member.Role,
                            member.Role == MongoDbBundleMemberRole.ReleaseSeal
                                ? ReasonSealDuplicate
                                : ReasonGuardDuplicate,
                            cancellationToken);
                    // A zero match on a JournalCas member is reported as a stale version, while
                    // other roles get the generic effect reason.
                    case MongoDbBundleMemberDispatchStatus.ZeroMatch:
                        return await AbortWithConflictAsync(
                            scope,
                            surface,
                            index,
                            member.Role,
                            member.Role == MongoDbBundleMemberRole.JournalCas
                                ? ReasonStaleVersion
                                : ReasonEffectZeroMatch,
                            cancellationToken);
                    // Unknown, and any status value this switch does not name, both end the run as
                    // Unknown after a best-effort abort, never as Conflict.
                    case MongoDbBundleMemberDispatchStatus.Unknown:
                    default:
                        var cleanupAcknowledged = await TryAbortAsync(scope, cancellationToken).ConfigureAwait(false);
                        return new MongoDbBundleResult(
                            Status: MongoDbBundleOutcomeStatus.Unknown,
                            FailedMember: new MongoDbBundleMemberRef(index, member.Role),
                            Surface: surface,
                            Reason: cleanupAcknowledged ? ReasonMemberUnknown : ReasonMemberUnknown + " " + ReasonCleanupUncertain);
                }
            }
            catch (System.ArgumentException)
            {
                // ArgumentException is rethrown ahead of the general handler, so it reaches the
                // caller instead of becoming an Unknown result.
                throw;
            }
            catch (System.Exception memberCause)
            {
                // Any other exception, cancellation included, aborts the scope and returns
                // Unknown. The classifier only changes the reason text, so even a decisive server
                // rejection is reported as Unknown rather than Conflict.
                var cleanupAcknowledged = await TryAbortAsync(scope, cancellationToken).ConfigureAwait(false);
                var reason = MongoDbDriverFailureMap.Classify(memberCause) ==
                        MongoDbDriverFailureClass.DecisiveServerRejection
                    ? "Member write was rejected by the provider."
                    : ReasonMemberUnknown;
                return new MongoDbBundleResult(
                    Status: MongoDbBundleOutcomeStatus.Unknown,
                    FailedMember: new MongoDbBundleMemberRef(index, member.Role),
                    Surface: surface,
                    Reason: cleanupAcknowledged ? reason : reason + " " + ReasonCleanupUncertain);
            }
        }

        // The commit runs only after every member was acknowledged. Any commit exception gives
        // Unknown with no failed member, since no single member is at fault.
        try
        {
            await scope.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new MongoDbBundleResult(
                Status: MongoDbBundleOutcomeStatus.Confirmed,
                FailedMember: null,
                Surface: surface,
                Reason: null);
        }
        catch (System.Exception)
        {
            return new MongoDbBundleResult(
                Status: MongoDbBundleOutcomeStatus.Unknown,
                FailedMember: null,
                Surface: surface,
                Reason: ReasonCommitUnknown);
        }
    }

    private static async System.Threading.Tasks.Task<MongoDbBundleResult> AbortWithConflictAsync(
        IMongoDbDurableTransactionScope scope,
        MongoDbDurabilitySurface surface,
        int index,
        MongoDbBundleMemberRole role,
        string reason,
        System.Threading.CancellationToken cancellationToken)
    {
        // Conflict is reported only when the abort is acknowledged. Otherwise the status becomes
        // Unknown and the cleanup text is appended, for example "Release seal already present.
        // Cleanup abort acknowledgement not received."
        var cleanupAcknowledged = await TryAbortAsync(scope, cancellationToken).ConfigureAwait(false);
        if (!cleanupAcknowledged) { reason = reason + " " + ReasonCleanupUncertain; }
        return new MongoDbBundleResult(
            Status: cleanupAcknowledged ? MongoDbBundleOutcomeStatus.Conflict : MongoDbBundleOutcomeStatus.Unknown,
            FailedMember: new MongoDbBundleMemberRef(index, role),
            Surface: surface,
            Reason: reason);
    }

    /// <summary>
    /// Reports whether the abort completed. Any exception, including cancellation through the
    /// passed token, is swallowed and reported as false, so a cleanup failure never replaces the
    /// member or commit outcome.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> TryAbortAsync(
        IMongoDbDurableTransactionScope scope,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            await scope.AbortAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
