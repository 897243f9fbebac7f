/*
 * Immutable records holding the inputs and outcomes of version-checked document replacements and
 * authoritative reads, each limited to BaseEntity types.
 */
using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb;

public sealed record MongoDbFreshnessPredicate(string FreshnessProperty, TimeSpan MaxAge);

/// <summary>
/// Freshness and Condition default to null and are the only optional parameters; the version field
/// is named by a string rather than an expression.
/// </summary>
public sealed record MongoDbDurableTransitionRequest<T>(
    T Replacement,
    string VersionProperty,
    long ExpectedVersion,
    MongoDbDurabilityOptions Durability,
    MongoDbFreshnessPredicate Freshness = null,
    Expression<Func<T, bool>> Condition = null)
    where T : BaseEntity;

/// <summary>
/// VersionBefore and VersionAfter are nullable, so a result can carry no version values.
/// </summary>
public sealed record MongoDbDurableTransitionResult<T>(
    MongoDbCasResultStatus Status,
    MongoDbDurableReadbackStatus Readback,
    T Document,
    T AuthoritativeReadback,
    long? VersionBefore,
    long? VersionAfter,
    MongoDbDurabilitySurface Surface,
    string Reason)
    where T : BaseEntity;

public sealed record MongoDbAuthoritativeReadResult<T>(
    MongoDbAuthoritativeReadStatus Status,
    T Document,
    MongoDbDurabilitySurface Surface,
    string Reason)
    where T : BaseEntity;
