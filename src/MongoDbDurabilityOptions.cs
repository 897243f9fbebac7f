using System.Diagnostics.CodeAnalysis;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Requested write durability levels for MongoDB operations.
/// These levels correspond to the
/// <see cref="MongoDB.Driver.WriteConcern"/> profiles that backend implementations
/// must enforce when writing data. Higher levels require greater confirmation from
/// the MongoDB cluster before an operation is considered complete.
/// </summary>
public enum MongoDbDurabilityLevel
{
    /// <summary>
    /// No specific write durability level requested. The backend or adapter applies
    /// the underlying driver or infrastructure defaults, without enforcing any
    /// additional durability confirmation from the MongoDB cluster above its normal
    /// behaviour.
    /// </summary>
    Unspecified = 0,

    /// <summary>
    /// Acknowledged writes require confirmation from the primary node that the write
    /// was received and applied to the primary's in-memory (buffered) state. This
    /// level corresponds to the <c>w: 1</c> write concern and allows the primary to
    /// respond before the write is committed to disk (journaled) or replicated to a
    /// majority of members. It is fast but vulnerable to data loss if the primary
    /// fails before persisting the write.
    /// </summary>
    Acknowledged = 1,

    /// <summary>
    /// Majority writes require confirmation that the write has been applied to the
    /// primary and acknowledged by a majority of replica set members. This level
    /// corresponds to the <see cref="MongoDB.Driver.WriteConcern.WMajority"/> write
    /// concern with <c>j: true</c> and is the strongest
    /// write concern currently supported by this layer. It guarantees that once the
    /// acknowledgement is returned, the write is durably recorded on a majority of
    /// nodes and survives failover without data rollback.
    /// </summary>
    Majority = 2
}

/// <summary>
/// Backend tuning options for write durability in TorroZo.Restme.MongoDb.
///
/// Write concern controls how many replica set members must acknowledge a write
/// before the operation is considered successful. When set, backend implementations
/// translate this into a
/// <see cref="MongoDB.Driver.WriteConcern"/>.
///
/// This is a backend tuning option. It does not participate in the shared
/// TorroZo.Restme transport contract.
/// </summary>
public sealed record MongoDbDurabilityOptions(
    MongoDbDurabilityLevel WriteLevel = MongoDbDurabilityLevel.Majority)
{
    /// <summary>
    /// The requested write durability level. When set to a level other than
    /// <see cref="MongoDbDurabilityLevel.Unspecified"/>, every successful write surface
    /// advertises that the level requested by the caller was applied to that write
    /// through the write concern configured on the underlying collection handle. What
    /// <em>did</em> happen is reported by
    /// <see cref="MongoDbDurabilitySurface.RequestedWriteLevel"/> on the surface a
    /// successful write returns; what a caller <em>requested</em> before the write was
    /// issued is reported by this property alone. Reaffirmation that the configured
    /// level is still what a collection handle reports is a separate acceptance-time
    /// concern and is not satisfied by this write-side application alone.
    /// </summary>
    public MongoDbDurabilityLevel WriteLevel { get; init; } = WriteLevel;
}

/// <summary>
/// Read consistency levels for MongoDB document reads. These levels correspond to
/// the <see cref="MongoDB.Driver.ReadConcern"/> profiles that backend
/// implementations must enforce when reading data.
/// </summary>
public enum MongoDbReadConsistencyLevel
{
    /// <summary>
    /// No specific read consistency level requested. The backend or adapter applies
    /// the underlying driver or infrastructure defaults, without enforcing any
    /// additional read consistency from the MongoDB cluster above its normal
    /// behaviour.
    /// </summary>
    Unspecified = 0,

    /// <summary>
    /// Primary reads return data from the replica set primary (or the local node
    /// in a standalone deployment) with no majority acknowledgement requirement. This
    /// level corresponds to the <see cref="MongoDB.Driver.ReadConcern.Local"/> read
    /// concern paired with a primary read preference and is the fastest read level,
    /// but the returned data may not have replicated to a majority of members and
    /// can be rolled back during failover.
    /// </summary>
    Primary = 1,

    /// <summary>
    /// Majority reads return data acknowledged by a majority of replica set members.
    /// This level corresponds to the <see cref="MongoDB.Driver.ReadConcern.Majority"/>
    /// read concern paired with a primary read preference and guarantees that
    /// the returned data has been committed to a majority of nodes and
    /// will not be rolled back, at the cost of slightly higher read latency.
    /// </summary>
    Majority = 2
}

/// <summary>
/// Backend tuning options for read consistency in TorroZo.Restme.MongoDb.
///
/// Read consistency controls which members of the replica set can serve a read and
/// how confirmed the returned data must be. When set, backend implementations
/// translate this into a
/// <see cref="MongoDB.Driver.ReadConcern"/> paired with a matching
/// <see cref="MongoDB.Driver.ReadPreference"/>.
///
/// This is a backend tuning option. It does not participate in the shared
/// TorroZo.Restme transport contract.
/// </summary>
public sealed record MongoDbConsistencyOptions(
    MongoDbReadConsistencyLevel ReadLevel = MongoDbReadConsistencyLevel.Primary)
{
    /// <summary>
    /// The requested read consistency level. When set to a level other than
    /// <see cref="MongoDbReadConsistencyLevel.Unspecified"/>, every successful read surface
    /// advertises that the level requested by the caller was applied to that read through
    /// the read concern and read preference configured on the underlying collection
    /// handle. What <em>did</em> happen is reported by
    /// <see cref="MongoDbDurabilitySurface.RequestedReadLevel"/> on the surface a
    /// successful read returns; what a caller <em>requested</em> before the read was
    /// issued is reported by this property alone.
    /// </summary>
    public MongoDbReadConsistencyLevel ReadLevel { get; init; } = ReadLevel;
}

/// <summary>
/// Durability and consistency metadata surface for MongoDB operations. This surface
/// advertises exactly the durability and consistency levels that a specific
/// adapter implementation supports. Each control is additive: the backend can decline
/// to enforce a level it does not honour by leaving the corresponding surface unchanged.
/// </summary>
public sealed record MongoDbDurabilitySurface(
    MongoDbDurabilityLevel RequestedWriteLevel,
    MongoDbReadConsistencyLevel RequestedReadLevel,
    bool WriteConcernApplied,
    bool ReadConcernApplied);
