using TorroZo.Restme.MongoDb;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace TorroZo.Restme.MongoDb
{
    /// <summary>
    /// Helpers that read a collection either as plain dictionaries through MongoCollectionQuery or
    /// as typed entities with dictionary or expression filters.
    /// </summary>
    public static class MongoDbCentreExtensions
    {
        /// <summary>
        /// Gets the collection query for the specified collection name.
        /// </summary>
        /// <param name="dbCentre">The database centre.</param>
        /// <param name="collectionName">The name of the collection.</param>
        /// <returns>The collection query.</returns>
        public static IMongoCollectionQuery GetCollectionQuery(this MongoDbCentre dbCentre, string collectionName)
            => new MongoCollectionQuery(dbCentre.GetDatabase().GetCollection<BsonDocument>(collectionName, null));

        /// <summary>
        /// Finds a single document in the collection matching the specified filter asynchronously.
        /// </summary>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter conditions.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the found document or null.</returns>
        public static async Task<Dictionary<string,object>> FindOneAsync(this IMongoCollection<BsonDocument> collection, Dictionary<string, object> filter,
            CancellationToken cancellationToken = default)
        {
            // Creates a new query wrapper per call; results come back as dictionaries rather than
            // BsonDocument.
            var query = new MongoCollectionQuery(collection);
            return await query.FindOneAsync(filter,cancellationToken);
        }

        /// <summary>
        /// Finds multiple documents in the collection matching the specified filter asynchronously.
        /// </summary>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter conditions.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of found documents.</returns>
        public static async Task<List<Dictionary<string, object>>> FindManyAsync(this IMongoCollection<BsonDocument> collection,
            Dictionary<string, object> filter,
            CancellationToken cancellationToken = default)
        {
            var query = new MongoCollectionQuery(collection);
            return await query.FindManyAsync(filter,cancellationToken);
        }

        /// <summary>
        /// Performs an aggregation operation on the collection asynchronously.
        /// </summary>
        /// <param name="collection">The collection instance.</param>
        /// <param name="pipeline">The aggregation pipeline stages.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of aggregated documents.</returns>
        public static async Task<List<Dictionary<string, object>>> AggregateAsync(this IMongoCollection<BsonDocument> collection,
            List<Dictionary<string, object>> pipeline,
            CancellationToken cancellationToken = default)
        {
            // Each dictionary in the list is one pipeline stage, applied in list order.
            var query = new MongoCollectionQuery(collection);
            return await query.AggregateAsync(pipeline,cancellationToken);
        }

        /// <summary>
        /// Finds a single document in the collection matching the specified filter asynchronously.
        /// </summary>
        /// <typeparam name="TEntity">The type of the documents in the collection.</typeparam>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter conditions.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the found entity or null.</returns>
        public static async Task<TEntity> FindOneAsync<TEntity>(this IMongoCollection<TEntity> collection, Dictionary<string,object> filter, 
            CancellationToken cancellationToken = default) where TEntity : class
        {
            // Keys are used verbatim as element names and bypass the class map, so they must match
            // stored names such as "_id", not C# property names. Values must be types
            // BsonTypeMapper can convert, or construction throws. An empty dictionary matches
            // every document.
            // No sort is applied, so when several documents match, which one is returned is
            // unspecified; no match yields null.
            return await collection.Find(new BsonDocument(filter)).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Finds multiple documents in the collection matching the specified filter asynchronously.
        /// </summary>
        /// <typeparam name="TEntity">The type of the documents in the collection.</typeparam>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter conditions.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of found entities.</returns>
        public static async Task<List<TEntity>> FindManyAsync<TEntity>(this IMongoCollection<TEntity> collection, Dictionary<string,object> filter, 
            CancellationToken cancellationToken = default) where TEntity : class
        {
            // All matches are buffered in memory; an empty filter loads the whole collection.
            return await (await collection.FindAsync(new BsonDocument(filter), cancellationToken: cancellationToken)).ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Finds a single document in the collection matching the specified expression filter asynchronously.
        /// </summary>
        /// <typeparam name="TEntity">The type of the documents in the collection.</typeparam>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter expression.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the found entity or null.</returns>
        public static async Task<TEntity> FindOneAsync<TEntity>(this IMongoCollection<TEntity> collection, Expression<Func<TEntity, bool>> filter, 
            CancellationToken cancellationToken = default) where TEntity : class
        {
            // The expression is translated through the class map, so property names map to stored
            // field names, unlike the dictionary overloads. An expression the driver cannot
            // translate throws.
            return await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Finds multiple documents in the collection matching the specified expression filter asynchronously.
        /// </summary>
        /// <typeparam name="TEntity">The type of the documents in the collection.</typeparam>
        /// <param name="collection">The collection instance.</param>
        /// <param name="filter">The filter expression.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of found entities.</returns>
        public static async Task<List<TEntity>> FindManyAsync<TEntity>(this IMongoCollection<TEntity> collection, Expression<Func<TEntity, bool>> filter, 
            CancellationToken cancellationToken = default) where TEntity : class
        {
            // Same translation as above; the full result set is materialised into a list.
            return await (await collection.FindAsync(filter, cancellationToken: cancellationToken)).ToListAsync(cancellationToken);
        }
    }
}
