/*
 * These tests cover the reconciliation lifecycle against a real server, through both the adapter
 * and the centre. An observation is recorded as PendingEffect and reads back unchanged. The first
 * verdict concludes it for good, and later verdicts leave it as it is. Recording again returns
 * whatever is already stored, and invalid ids, references and verdicts are rejected before any
 * write.
 */
namespace TorroZo.Restme.MongoDb.Tests;

[Collection(MongodCollection.Name)]
public class ReconciliationTests(MongodStandIn mongod)
{
    [Fact]
    public async Task A_recorded_observation_reads_back_pending()
    {
        var adapter = new MongoDbAdapter(mongod.NewDatabase());
        var operationId = Guid.NewGuid();

        var recorded = await adapter.RecordReconciliationObservationAsync(operationId);
        var read = await adapter.ReadReconciliationObservationAsync(operationId);

        // A fresh observation is pending with no conclusion time.
        Assert.Equal((operationId, MongoDbReconciliationStatus.PendingEffect, null), (read.OperationId, read.Status, read.ConcludedAt));
        // BSON dates keep only milliseconds, so the stored CreatedAt is compared with a 1 ms
        // tolerance.
        Assert.Equal(recorded.CreatedAt, read.CreatedAt, TimeSpan.FromMilliseconds(1));
        // An id that was never recorded reads back as null rather than throwing.
        Assert.Null(await adapter.ReadReconciliationObservationAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task A_verdict_concludes_a_pending_observation_once()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var operationId = Guid.NewGuid();
        await centre.RecordReconciliationObservationAsync(operationId);

        var applied = await centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.FencedNoEffect, "evidence-1", "operator-1");
        // The second verdict changes both the verdict and the references, yet it gets
        // AlreadyConclusive and evidence-1 stays stored. The first verdict is final.
        var again = await centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.ConfirmedCommitted, "evidence-2", "operator-2");
        var unknown = await centre.ApplyReconciliationVerdictAsync(Guid.NewGuid(), MongoDbReconciliationVerdict.ConfirmedCommitted, "evidence", "operator");

        Assert.Equal(MongoDbReconciliationVerdictOutcome.Applied, applied.Outcome);
        Assert.Equal((MongoDbReconciliationStatus.FencedNoEffect, "evidence-1", "operator-1"),
            (applied.Observation.Status, applied.Observation.EvidenceReference, applied.Observation.AuthorizationReference));
        Assert.NotNull(applied.Observation.ConcludedAt);
        Assert.Equal(MongoDbReconciliationVerdictOutcome.AlreadyConclusive, again.Outcome);
        Assert.Equal("evidence-1", again.Observation.EvidenceReference);
        Assert.Equal(MongoDbReconciliationVerdictOutcome.NotFound, unknown.Outcome);
    }

    [Fact]
    public async Task A_repeated_record_returns_the_stored_observation()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var operationId = Guid.NewGuid();
        await centre.RecordReconciliationObservationAsync(operationId);
        await centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.ConfirmedCommitted, "evidence", "operator");

        // Recording after a verdict returns the concluded observation (Committed, with its
        // evidence) instead of resetting it to pending.
        var repeated = await centre.RecordReconciliationObservationAsync(operationId);

        Assert.Equal((MongoDbReconciliationStatus.Committed, "evidence"), (repeated.Status, repeated.EvidenceReference));
    }

    [Fact]
    public async Task Empty_identities_blank_references_and_undefined_verdicts_are_rejected()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var operationId = Guid.NewGuid();

        // Guid.Empty is rejected by all three calls.
        await Assert.ThrowsAsync<ArgumentException>(() => centre.RecordReconciliationObservationAsync(Guid.Empty));
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ReadReconciliationObservationAsync(Guid.Empty));
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ApplyReconciliationVerdictAsync(Guid.Empty, MongoDbReconciliationVerdict.ConfirmedCommitted, "e", "a"));
        // A whitespace evidence reference throws plain ArgumentException, while a null
        // authorization reference throws ArgumentNullException. The xUnit assertion requires the
        // exact type in each case.
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.ConfirmedCommitted, " ", "a"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.ConfirmedCommitted, "e", null));
        // 9 names no verdict member, so it is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ApplyReconciliationVerdictAsync(operationId, (MongoDbReconciliationVerdict)9, "e", "a"));
    }
}
