/*
 * These are the status and role values passed between the bundle, write, reconciliation and
 * strict-mapping code. The public enums appear in results and exceptions that callers see. The
 * internal ones carry per-member dispatch and driver-level write outcomes before those are turned
 * into the public results.
 */
namespace TorroZo.Restme.MongoDb;

/// <summary>The part a member plays in a bundle; guard and seal members insert, the others replace.</summary>
public enum MongoDbBundleMemberRole
{
    /// <summary>
    /// The bundle tests report a failed member as its index in the request paired with one of these
    /// roles.
    /// </summary>
    GuardFirstWrite,
    JournalCas,
    Effect,
    ReleaseSeal
}

public enum MongoDbBundleOutcomeStatus
{
    Confirmed,
    Conflict,
    Unknown
}

internal enum MongoDbBundleMemberDispatchStatus
{
    Acknowledged,
    DuplicateKey,
    ZeroMatch,
    Unknown
}

internal enum MongoDbDriverFailureClass
{
    UncertainPostDispatch,
    DuplicateKey,
    DecisiveServerRejection,
    ProviderFailure,
    PreDispatchCancellation
}

public enum MongoDbWriteFailure
{
    /// <summary>
    /// A dropped connection during insert or replace is reported as OutcomeUnknown, because the
    /// write may or may not have been applied.
    /// </summary>
    OutcomeUnknown,
    ProviderFailure,
    DuplicateKey,
    DecisiveServerRejection
}

internal enum MongoDbAtomicInsertOutcome
{
    Inserted,
    DuplicateKey
}

public enum MongoDbCasResultStatus
{
    Conflict,
    Updated
}

internal enum MongoDbWriteOutcome
{
    Ambiguous,
    ZeroMatch,
    MatchedUnchanged,
    Confirmed
}

/// <summary>Stored as its int value in the observation's status element.</summary>
public enum MongoDbReconciliationStatus
{
    /// <summary>
    /// The values are the implicit 0, 1 and 2 in declaration order. Because the status is stored as
    /// an int, reordering or inserting members would change how observations already stored read
    /// back.
    /// </summary>
    PendingEffect,
    Committed,
    FencedNoEffect
}

/// <summary>
/// Only these two values are accepted. The reconciliation tests show an undefined cast value such
/// as 9 is rejected with ArgumentException.
/// </summary>
public enum MongoDbReconciliationVerdict
{
    ConfirmedCommitted,
    FencedNoEffect
}

public enum MongoDbReconciliationVerdictOutcome
{
    Applied,
    AlreadyConclusive,
    NotFound,
    Unknown
}

public enum MongoDbStrictMappingFailure
{
    UnresolvedName,
    MemberNotMapped,
    MemberIgnored,
    InconsistentMapping
}

public enum MongoDbDurableReadbackStatus { }

public enum MongoDbAuthoritativeReadStatus { }
