namespace TorroZo.Restme.MongoDb;

/// <summary>The outcome of one version-checked replace.</summary>
internal sealed record MongoDbCasResult<T>(
    MongoDbCasResultStatus Status,
    T Document,
    long? VersionBefore,
    long? VersionAfter,
    string Reason);

/// <summary>The counts an update reported; null where they could not be read.</summary>
internal sealed record MongoDbWriteResult(
    MongoDbWriteOutcome Outcome,
    bool Acknowledged,
    long? MatchedCount,
    long? PayloadModifiedCount);
