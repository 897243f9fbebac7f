using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Represents query options for MongoDB operations including sorting and pagination.
/// </summary>
/// <typeparam name="T">The entity type implementing BaseEntity.</typeparam>
public sealed class MongoDbQueryOptions<T> where T : BaseEntity
{
    /// <summary>
    /// Gets or sets the expression used for sorting results.
    /// Use strongly-typed sorting with entity properties.
    /// </summary>
    /// <example>
    /// <code>
    /// var options = new MongoDbQueryOptions&lt;MyEntity&gt;
    /// {
    ///     SortExpression = x => x.CreatedAt,
    ///     Ascending = false
    /// };
    /// </code>
    /// </example>
    public Expression<Func<T, object>>? SortExpression { get; set; }

    /// <summary>
    /// Gets or sets whether to sort in ascending order.
    /// Default is true (ascending).
    /// </summary>
    public bool Ascending { get; set; } = true;

    /// <summary>
    /// Gets or sets the number of documents to skip for pagination.
    /// </summary>
    public int Skip { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of documents to return.
    /// </summary>
    public int Limit { get; set; }

    /// <summary>
    /// Creates query options with ascending sort.
    /// </summary>
    /// <param name="sortExpression">The sort expression.</param>
    /// <returns>Query options configured for ascending sort.</returns>
    public static MongoDbQueryOptions<T> OrderBy(Expression<Func<T, object>> sortExpression)
    {
        // Skip and Limit stay 0 here. With PageSize 0, a paged result never reports a next page.
        return new MongoDbQueryOptions<T>
        {
            SortExpression = sortExpression,
            Ascending = true
        };
    }

    /// <summary>
    /// Creates query options with descending sort.
    /// </summary>
    /// <param name="sortExpression">The sort expression.</param>
    /// <returns>Query options configured for descending sort.</returns>
    public static MongoDbQueryOptions<T> OrderByDescending(Expression<Func<T, object>> sortExpression)
    {
        return new MongoDbQueryOptions<T>
        {
            SortExpression = sortExpression,
            Ascending = false
        };
    }

    /// <summary>
    /// Configures pagination with skip and limit.
    /// </summary>
    /// <param name="skip">Number of documents to skip.</param>
    /// <param name="limit">Maximum number of documents to return.</param>
    /// <returns>The same query options instance for fluent chaining.</returns>
    public MongoDbQueryOptions<T> Page(int skip, int limit)
    {
        // There is no range check, so negative or zero values are stored exactly as given.
        Skip = skip;
        Limit = limit;
        // This returns and mutates the same instance, so options shared between queries also share
        // paging.
        return this;
    }

    /// <summary>
    /// Replaces the sort expression with one in ascending order.
    /// </summary>
    /// <param name="sortExpression">The sort expression.</param>
    /// <returns>The same query options instance for fluent chaining.</returns>
    public MongoDbQueryOptions<T> ThenBy(Expression<Func<T, object>> sortExpression)
    {
        // Only one sort key is kept. OrderByDescending(x => x.A).ThenBy(x => x.B) sorts by B
        // ascending only, and A is dropped.
        SortExpression = sortExpression;
        Ascending = true;
        return this;
    }

    /// <summary>
    /// Replaces the sort expression with one in descending order.
    /// </summary>
    /// <param name="sortExpression">The sort expression.</param>
    /// <returns>The same query options instance for fluent chaining.</returns>
    public MongoDbQueryOptions<T> ThenByDescending(Expression<Func<T, object>> sortExpression)
    {
        // The direction follows the last call, overwriting whatever OrderBy or OrderByDescending
        // set.
        SortExpression = sortExpression;
        Ascending = false;
        return this;
    }
}

/// <summary>
/// Represents a paginated result set with metadata.
/// </summary>
/// <typeparam name="T">The entity type.</typeparam>
public sealed class MongoDbPagedResult<T> where T : BaseEntity
{
    /// <summary>
    /// Gets the documents in this page.
    /// </summary>
    public IReadOnlyList<T> Documents { get; init; } = Array.Empty<T>();

    /// <summary>
    /// Gets the total count of documents matching the filter (across all pages).
    /// </summary>
    public long TotalCount { get; init; }

    /// <summary>
    /// Gets the number of documents skipped.
    /// </summary>
    public int Skip { get; init; }

    /// <summary>
    /// Gets the requested page index (0-based).
    /// </summary>
    public int PageIndex { get; init; }

    /// <summary>
    /// Gets the page size (limit).
    /// </summary>
    public int PageSize { get; init; }

    /// <summary>
    /// Gets whether there are more pages available.
    /// </summary>
    public bool HasNextPage => PageSize > 0 && (Skip + Documents.Count) < TotalCount;
}

/// <summary>
/// Result of a bulk insert operation that excludes duplicates.
/// </summary>
/// <typeparam name="T">The entity type.</typeparam>
/// <param name="InsertedCount">Number of documents successfully inserted.</param>
/// <param name="DuplicateCount">Number of duplicate documents skipped.</param>
/// <param name="Duplicates">List of duplicate documents that were skipped.</param>
public sealed record MongoDbBulkInsertResult<T>(
    int InsertedCount,
    int DuplicateCount,
    List<T> Duplicates) where T : BaseEntity
{
    /// <summary>
    /// Gets whether all documents were inserted successfully.
    /// </summary>
    public bool AllInserted => DuplicateCount == 0;

    /// <summary>
    /// Gets whether any documents were inserted.
    /// </summary>
    public bool AnyInserted => InsertedCount > 0;

    /// <summary>
    /// Gets whether any duplicates were found.
    /// </summary>
    public bool AnyDuplicates => DuplicateCount > 0;
}
