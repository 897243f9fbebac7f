/*
 * Records a pending-effect observation for each operation identity in MongoDB and later moves it
 * to a concluded status when an operator verdict is applied. All persistence goes through the
 * injected operations object, so this class builds records, maps them to observations and turns
 * driver failures into typed outcomes. RecordPendingAsync treats a duplicate insert as an existing
 * observation and returns what is stored. ApplyVerdictAsync updates through
 * FindOneAndUpdatePendingAsync and, when nothing comes back, re-reads the record to tell a
 * concluded observation from a missing or unclear one. Failures whose database effect cannot be
 * known are reported as OutcomeUnknown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Control-plane Reconciliation store backed by MongoDB.
/// Records pending-effect observations and supports atomic verdict application.
/// </summary>
internal sealed class MongoDbReconciliationStore : IMongoDbReconciliationStore
{
    /// <summary>
    /// Every read and write goes through this object; the second constructor lets another
    /// implementation be supplied in place of the database-backed one.
    /// </summary>
    private readonly IMongoDbReconciliationOperations _operations;

    internal MongoDbReconciliationStore(IMongoDatabase database)
        : this(new MongoDbReconciliationOperations(database)) { }

    internal MongoDbReconciliationStore(IMongoDbReconciliationOperations operations)
    {
        _operations = operations;
    }

    /// <inheritdoc />
    public async Task<MongoDbReconciliationObservation> RecordPendingAsync(
        Guid operationId,
        CancellationToken cancellationToken)
    {
        // Argument and early cancellation errors are raised outside the try below, so they reach
        // the caller as ArgumentException or OperationCanceledException rather than being turned
        // into OutcomeUnknown.
        ValidateOperationId(operationId);
        cancellationToken.ThrowIfCancellationRequested();

        // The Id is derived only from operationId, so a second call for the same operation is
        // expected to hit the duplicate-key branch.
        var record = new MongoDbReconciliationRecord
        {
            Id = MongoDbReconciliationIdentifier.From(operationId),
            ObservationStatus = (int)MongoDbReconciliationStatus.PendingEffect,
            CreatedAt = DateTime.UtcNow
        };

        try
        {
            await _operations.InsertAsync(record, cancellationToken).ConfigureAwait(false);
            return ToObservation(record);
        }
        catch (MongoWriteException ex) when (MongoDbAtomicWrite.IsDuplicate(ex))
        {
            // A duplicate key means a record for this identity already exists; its stored state,
            // which may already be concluded, is returned instead of a new PendingEffect
            // observation.
            MongoDbReconciliationRecord? existing;
            try
            {
                existing = await _operations.FindAsync(operationId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // If the confirming read fails, what is actually stored cannot be established, so
                // the outcome is reported as unknown.
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }

            if (existing is null)
            {
                // A duplicate-key error followed by no record found is contradictory, so no
                // observation can be returned.
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }

            try
            {
                // ToObservation throws when the stored Id is not a 32-digit hex Guid string; that
                // mapping failure is also reported as unknown.
                return ToObservation(existing);
            }
            catch
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the insert does not show whether the server applied it, so it is
            // not passed on as a plain cancellation.
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
        catch (MongoWriteConcernException)
        {
            // A write concern failure means the acknowledgement was not satisfied, not that the
            // write was absent, so the result stays unknown.
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
        catch (MongoDbWriteException)
        {
            // Passes through a MongoDbWriteException raised inside the try, such as by the
            // operations object, without wrapping it again.
            throw;
        }
        catch (Exception ex)
        {
            // Only failures the driver map classifies as a decisive server rejection are reported
            // as such; every other exception becomes OutcomeUnknown.
            throw new MongoDbWriteException(
                MongoDbDriverFailureMap.Classify(ex) == MongoDbDriverFailureClass.DecisiveServerRejection
                    ? MongoDbWriteFailure.DecisiveServerRejection
                    : MongoDbWriteFailure.OutcomeUnknown);
        }
    }

    /// <summary>
    /// Reads the current durable observation for the supplied operation identity.
    /// Returns <c>null</c> when no observation exists.
    /// </summary>
    public async Task<MongoDbReconciliationObservation?> ReadAsync(
        Guid operationId,
        CancellationToken cancellationToken)
    {
        ValidateOperationId(operationId);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var record = await _operations.FindAsync(operationId, cancellationToken).ConfigureAwait(false);
            // A missing record yields null; a stored Id that does not parse throws inside the try
            // and becomes OutcomeUnknown.
            return record is null ? null : ToObservation(record);
        }
        catch (OperationCanceledException)
        {
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
        catch (MongoDbWriteException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
    }

    /// <summary>
    /// Applies an operator verdict to a pending-effect observation atomically.
    /// Returns a typed result describing whether the verdict was applied or whether
    /// the observation has already been concluded.
    /// </summary>
    public async Task<MongoDbReconciliationVerdictResult> ApplyVerdictAsync(
        Guid operationId,
        MongoDbReconciliationVerdict verdict,
        string evidenceReference,
        string authorizationReference,
        CancellationToken cancellationToken)
    {
        ValidateOperationId(operationId);
        // Rejects numeric values cast to the enum without a named member, which the switch below
        // would otherwise map to FencedNoEffect.
        if (!Enum.IsDefined(verdict)) throw new ArgumentException("The verdict must be a defined reconciliation verdict.", nameof(verdict));
        ArgumentException.ThrowIfNullOrWhiteSpace(evidenceReference);
        ArgumentException.ThrowIfNullOrWhiteSpace(authorizationReference);
        cancellationToken.ThrowIfCancellationRequested();

        // Only ConfirmedCommitted maps to Committed; every other defined verdict maps to
        // FencedNoEffect.
        var targetStatus = verdict switch
        {
            MongoDbReconciliationVerdict.ConfirmedCommitted =>
                MongoDbReconciliationStatus.Committed,
            _ => MongoDbReconciliationStatus.FencedNoEffect
        };

        MongoDbReconciliationRecord? applied;
        try
        {
            applied = await _operations.FindOneAndUpdatePendingAsync(
                operationId, targetStatus, evidenceReference, authorizationReference, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // After validation this method returns Unknown results instead of throwing; the three
            // catches produce the same result.
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Unknown,
                null,
                "Verdict update outcome unknown.");
        }
        catch (MongoWriteConcernException)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Unknown,
                null,
                "Verdict update outcome unknown.");
        }
        catch (Exception)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Unknown,
                null,
                "Verdict update outcome unknown.");
        }

        if (applied is not null)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Applied,
                ToObservation(applied),
                null);
        }

        // No document was updated: determine whether the record exists and is
        // already concluded, no longer exists, or returned an inconclusive result.
        MongoDbReconciliationRecord? existing;
        try
        {
            // The re-read uses the same token, so if it was cancelled this read fails and the
            // result is Unknown.
            existing = await _operations.FindAsync(operationId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Unknown,
                null,
                "Verdict classification read did not complete.");
        }

        if (existing is null)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.NotFound,
                null,
                null);
        }

        try
        {
            return ClassifyNotAppliedResult(existing);
        }
        catch (Exception)
        {
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.Unknown,
                null,
                "Verdict classification did not complete.");
        }
    }

    private static void ValidateOperationId(Guid operationId)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException(
                "The operation identity must not be empty.",
                nameof(operationId));
        }
    }

    private static MongoDbReconciliationObservation ToObservation(MongoDbReconciliationRecord record)
    {
        // An unrecognized stored status number is read as PendingEffect, so
        // ClassifyNotAppliedResult treats such a record as inconclusive rather than concluded.
        var status = Enum.IsDefined(typeof(MongoDbReconciliationStatus), record.ObservationStatus)
            ? (MongoDbReconciliationStatus)record.ObservationStatus
            : MongoDbReconciliationStatus.PendingEffect;

        return new MongoDbReconciliationObservation(
            Guid.ParseExact(record.Id, "N"),
            status,
            record.CreatedAt,
            record.ConcludedAt,
            record.EvidenceReference,
            record.AuthorizationReference);
    }

    /// <summary>
    /// Decides the outcome when the verdict update returned nothing but the record exists.
    /// </summary>
    internal static MongoDbReconciliationVerdictResult ClassifyNotAppliedResult(
        MongoDbReconciliationRecord record)
    {
        var observation = ToObservation(record);

        // For example, a stored Committed status returns AlreadyConclusive together with that
        // observation, so callers can see the existing conclusion.
        if (observation.Status is not MongoDbReconciliationStatus.PendingEffect)
        {
            // The record is no longer in PendingEffect; it has been concluded already.
            return new MongoDbReconciliationVerdictResult(
                MongoDbReconciliationVerdictOutcome.AlreadyConclusive,
                observation,
                null);
        }

        // The record still reads as PendingEffect yet the update returned nothing; this read
        // cannot tell why, so the result is Unknown.
        return new MongoDbReconciliationVerdictResult(
            MongoDbReconciliationVerdictOutcome.Unknown,
            null,
            "Verdict classification is inconclusive.");
    }
}
