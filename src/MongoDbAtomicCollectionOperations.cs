/*
 * Wraps a MongoDB collection so that single-document insert, replace and update calls report
 * failures as MongoDbWriteException values sorted into failure kinds, not as raw driver
 * exceptions. Each method forwards to the driver call and then classifies the result. A duplicate
 * key on insert becomes a returned outcome. A plain write error becomes ProviderFailure.
 * Cancellation, write-concern errors and other driver errors become OutcomeUnknown, because the
 * write may already have reached the server.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme.MongoDb;

sealed class MongoDbAtomicCollectionOperations<T> : IMongoDbAtomicCollectionOperations<T>
    where T : BaseEntity
{
    private readonly IMongoCollection<T> _collection;

    internal MongoDbAtomicCollectionOperations(IMongoCollection<T> collection)
    {
        _collection = collection;
    }

    /// Classified insert: SDK-derived duplicate key versus committed or unknown outcome.
    public async Task<MongoDbAtomicInsertOutcome> InsertOneAsync(
        T document,
        CancellationToken cancellationToken)
    {
        try
        {
            await _collection.InsertOneAsync(document, cancellationToken: cancellationToken);
            return MongoDbAtomicInsertOutcome.Inserted;
        }
        catch (MongoWriteException exception) when (MongoDbAtomicWrite.IsDuplicate(exception))
        {
            // The filter admits only a DuplicateKey write error with no write-concern error. A
            // duplicate that also carries a write-concern error falls through to the final
            // MongoException catch and is reported as OutcomeUnknown.
            return MongoDbAtomicInsertOutcome.DuplicateKey;
        }
        catch (OperationCanceledException)
        {
            // Cancellation may arrive after the insert was sent, so the write is treated as
            // possibly applied rather than as not attempted.
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
        catch (MongoWriteConcernException)
        {
            // A write-concern error means the server may hold the write without the requested
            // acknowledgement.
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
        catch (MongoWriteException exception) when (
            exception.WriteError is not null &&
            exception.WriteConcernError is null)
        {
            // Reached by a write error that is not a duplicate key and has no write-concern error:
            // the server reported a definite rejection of this document.
            throw new MongoDbWriteException(MongoDbWriteFailure.ProviderFailure);
        }
        catch (MongoException)
        {
            // Any other driver error, such as a connection lost after the insert was sent, leaves
            // the outcome unknown.
            throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
        }
    }

    /// Replacement requires an explicit typed BSON document filter for the versionless verb.
    public Task<ReplaceOneResult> ReplaceOneAsync(
        BsonDocument filter,
        T replacement,
        CancellationToken cancellationToken)
    {
        // The work runs in a local async function, so every exception surfaces through the
        // returned task and passes through the same catch blocks.
        return ReplaceAsync();

        async Task<ReplaceOneResult> ReplaceAsync()
        {
            try
            {
                return await _collection
                    .ReplaceOneAsync(
                        new BsonDocumentFilterDefinition<T>(filter),
                        replacement,
                        cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }
            catch (MongoWriteConcernException)
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }
            catch (MongoWriteException exception) when (
                exception.WriteError is not null &&
                exception.WriteConcernError is null)
            {
                // Unlike InsertOneAsync, a duplicate-key write error is not singled out here and
                // is reported as ProviderFailure.
                throw new MongoDbWriteException(MongoDbWriteFailure.ProviderFailure);
            }
            catch (MongoException)
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }
        }
    }

    /// Pass a typed pipeline or server-side increment update for a versionless update.
    public Task<UpdateResult> UpdateOneAsync(
        BsonDocument filter,
        BsonDocument update,
        CancellationToken cancellationToken)
    {
        return UpdateAsync();

        async Task<UpdateResult> UpdateAsync()
        {
            try
            {
                // A duplicate key raised by the update becomes a thrown DuplicateKey failure, not
                // a returned outcome.
                return await _collection.UpdateOneAsync(
                    new BsonDocumentFilterDefinition<T>(filter),
                    update,
                    cancellationToken: cancellationToken);
            }
            catch (MongoWriteException exception) when (MongoDbAtomicWrite.IsDuplicate(exception))
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.DuplicateKey);
            }
            catch (MongoWriteException exception) when (
                exception.WriteError is not null &&
                exception.WriteConcernError is null)
            {
                throw new MongoDbWriteException(MongoDbWriteFailure.ProviderFailure);
            }
            catch (Exception exception) when (
                MongoDbAtomicWrite.IsUncertainPostDispatchFailure(exception))
            {
                // This catch comes last so the write-error cases above are classified first.
                // Cancellation, timeouts and remaining driver errors map to OutcomeUnknown, while
                // other exception types propagate unchanged.
                throw new MongoDbWriteException(MongoDbWriteFailure.OutcomeUnknown);
            }
        }
    }

    /// <summary>
    /// Exposes the collection's serializer so callers can render filters and documents with the
    /// element names the collection stores.
    /// </summary>
    public IBsonSerializer<T> DocumentSerializer => _collection.DocumentSerializer;
}
