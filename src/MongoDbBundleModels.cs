using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

#region ── Member model ────────────────────────────────────────────────────────

/// <summary>
/// A version-checked member of a bundle, with an optional extra condition.
/// </summary>
public sealed record MongoDbBundleCasMember<TRecord>(
    TRecord                            Record,
    string                             VersionProperty,
    long                               ExpectedVersion,
    Expression<Func<TRecord, bool>>?   Condition = null
) : MongoDbBundleMember where TRecord : BaseEntity
{
    /// <summary>
    /// The role is fixed by the record type rather than passed in, so a version-checked member
    /// always reports JournalCas. Together with the member's index, this role is what
    /// MongoDbBundleMemberRef carries when a result names the failing member.
    /// </summary>
    public override MongoDbBundleMemberRole Role => MongoDbBundleMemberRole.JournalCas;
}

/// <summary>
/// An effect member of a bundle, with an optional condition.
/// </summary>
public sealed record MongoDbBundleEffectMember<TRecord>(
    TRecord                            Record,
    Expression<Func<TRecord, bool>>?   Condition = null
) : MongoDbBundleMember where TRecord : BaseEntity
{
    /// <summary>
    /// Effect members report Effect whether or not a Condition is supplied.
    /// </summary>
    public override MongoDbBundleMemberRole Role => MongoDbBundleMemberRole.Effect;
}

/// <summary>
/// A seal (terminal) member of a bundle.
/// </summary>
public sealed record MongoDbBundleSealMember<TRecord>(
    TRecord Record
) : MongoDbBundleMember where TRecord : BaseEntity
{
    /// <summary>
    /// A seal member has no version or condition, so its role alone marks it as the terminal write.
    /// </summary>
    public override MongoDbBundleMemberRole Role => MongoDbBundleMemberRole.ReleaseSeal;
}

#endregion

#region ── Request / result ────────────────────────────────────────────────────

/// <summary>
/// A batch of member writes together with its durability options.
/// </summary>
public sealed record MongoDbBundleRequest(
    IReadOnlyList<MongoDbBundleMember> Members,
    MongoDbDurabilityOptions           Durability
);

/// <summary>Index + role of a member within a bundle.</summary>
public sealed record MongoDbBundleMemberRef(int Index, MongoDbBundleMemberRole Role);

/// <summary>
/// The outcome of committing a bundle.
/// </summary>
public sealed record MongoDbBundleResult(
    MongoDbBundleOutcomeStatus Status,
    MongoDbBundleMemberRef?    FailedMember,
    MongoDbDurabilitySurface   Surface,
    string                     Reason
);

#endregion
