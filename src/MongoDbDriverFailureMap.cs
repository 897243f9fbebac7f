/*
 * Maps exceptions from MongoDB driver calls to a MongoDbDriverFailureClass by testing exception
 * types in order, so the first matching check decides the result. Classify handles failures of
 * operations already sent, while ClassifySessionStart handles failures while starting a session
 * and only separates cancellation from everything else.
 */
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

internal static class MongoDbDriverFailureMap
{
    internal const string UnknownTransactionCommitResultLabel = "UnknownTransactionCommitResult";
    internal const string TransientTransactionErrorLabel = "TransientTransactionError";

    internal static MongoDbDriverFailureClass Classify(Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            return MongoDbDriverFailureClass.UncertainPostDispatch;
        }

        if (exception is MongoWriteException writeException)
        {
            // The write-concern error is checked before the write error, so a write that reports
            // both, even a duplicate key, is classified as uncertain rather than as a duplicate.
            if (writeException.WriteConcernError != null)
            {
                return MongoDbDriverFailureClass.UncertainPostDispatch;
            }

            if (writeException.WriteError?.Category == ServerErrorCategory.DuplicateKey)
            {
                return MongoDbDriverFailureClass.DuplicateKey;
            }

            // Any other write error category is a decisive server rejection; with neither a write
            // error nor a write-concern error, control falls through to the MongoException branch
            // below.
            if (writeException.WriteError != null)
            {
                return MongoDbDriverFailureClass.DecisiveServerRejection;
            }
        }

        if (exception is MongoWriteConcernException)
        {
            return MongoDbDriverFailureClass.UncertainPostDispatch;
        }

        if (exception is MongoException mongoException)
        {
            if (!HasLabel(mongoException, UnknownTransactionCommitResultLabel))
            {
                HasLabel(mongoException, TransientTransactionErrorLabel);
            }

            return MongoDbDriverFailureClass.UncertainPostDispatch;
        }

        if (exception is TimeoutException)
        {
            return MongoDbDriverFailureClass.UncertainPostDispatch;
        }

        return MongoDbDriverFailureClass.ProviderFailure;
    }

    internal static MongoDbDriverFailureClass ClassifySessionStart(Exception exception)
    {
        // Unlike Classify, cancellation here maps to PreDispatchCancellation; every other
        // exception becomes ProviderFailure.
        if (exception is OperationCanceledException)
        {
            return MongoDbDriverFailureClass.PreDispatchCancellation;
        }

        return MongoDbDriverFailureClass.ProviderFailure;
    }

    private static bool HasLabel(MongoException exception, string label)
    {
        return exception.HasErrorLabel(label);
    }
}
