/*
 * Maps the layer's own durability and read-consistency enums to MongoDB driver write concerns,
 * read concerns, read preferences and transaction options. It also builds the surface record that
 * reports which level a single write or read requested. A null result from the resolvers means no
 * override, so callers keep the collection's configured setting. The transaction options, by
 * contrast, always pin majority reads on the primary.
 */
#nullable enable
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Internal translation table from the backend-owned durability levels to real
/// MongoDB driver durability profiles. This type carries no adapter dispatch state and
/// must stay internal.
/// </summary>
internal static class MongoDbDurabilityDispatch
{
    /// <summary>
    /// Unspecified and any value outside the enum both return null. Majority adds journaling, so
    /// the write must also reach the on-disk journal before it is acknowledged.
    /// </summary>
    internal static WriteConcern? ResolveWriteConcern(MongoDbDurabilityLevel level) => level switch
    {
        MongoDbDurabilityLevel.Unspecified => null,
        MongoDbDurabilityLevel.Acknowledged => WriteConcern.W1,
        MongoDbDurabilityLevel.Majority => WriteConcern.WMajority.With(journal: true),
        _ => null
    };

    internal static ReadConcern? ResolveReadConcern(MongoDbReadConsistencyLevel level) => level switch
    {
        MongoDbReadConsistencyLevel.Unspecified => null,
        MongoDbReadConsistencyLevel.Primary => ReadConcern.Local,
        MongoDbReadConsistencyLevel.Majority => ReadConcern.Majority,
        _ => null
    };

    /// <summary>
    /// Both defined levels route reads to the primary. They differ only in the read concern that
    /// ResolveReadConcern picks: Local for Primary, Majority for Majority.
    /// </summary>
    internal static ReadPreference? ResolveReadPreference(MongoDbReadConsistencyLevel level) => level switch
    {
        MongoDbReadConsistencyLevel.Unspecified => null,
        MongoDbReadConsistencyLevel.Primary => ReadPreference.Primary,
        MongoDbReadConsistencyLevel.Majority => ReadPreference.Primary,
        _ => null
    };

    internal static TransactionOptions ResolveTransactionOptions(MongoDbDurabilityOptions durability)
    {
        // An Unspecified write level still yields a concern here, because it falls back to plain
        // WMajority without the journal flag. For example, Acknowledged gives W1, Majority gives
        // WMajority with journaling, and Unspecified gives WMajority alone.
        var effective = ResolveWriteConcern(durability.WriteLevel) ?? WriteConcern.WMajority;
        return new TransactionOptions(
            readConcern: ReadConcern.Majority,
            readPreference: ReadPreference.Primary,
            writeConcern: effective);
    }

    internal static MongoDbDurabilitySurface CreateWriteSurface(MongoDbDurabilityLevel level)
    {
        return new MongoDbDurabilitySurface(
            RequestedWriteLevel: level,
            RequestedReadLevel: MongoDbReadConsistencyLevel.Unspecified,
            WriteConcernApplied: level != MongoDbDurabilityLevel.Unspecified,
            ReadConcernApplied: false);
    }

    internal static MongoDbDurabilitySurface CreateReadSurface(MongoDbReadConsistencyLevel level)
    {
        return new MongoDbDurabilitySurface(
            RequestedWriteLevel: MongoDbDurabilityLevel.Unspecified,
            RequestedReadLevel: level,
            WriteConcernApplied: false,
            ReadConcernApplied: level != MongoDbReadConsistencyLevel.Unspecified);
    }
}
