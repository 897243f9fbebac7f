namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Failure gives callers a typed reason to branch on: a write that was rejected, or one whose
/// outcome is unknown, without parsing driver text.
/// </summary>
public sealed class MongoDbWriteException : Exception
{
    public MongoDbWriteFailure Failure { get; }

    public MongoDbWriteException(MongoDbWriteFailure failure)
        : base($"The MongoDB write failed: {failure}.")
    {
        Failure = failure;
    }
}
