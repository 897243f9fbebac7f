/*
 * These tests cover plain value types and need no database. They check the query options builder,
 * the next-page rule of a paged result, and the flags a bulk insert result derives from its
 * counts.
 */
namespace TorroZo.Restme.MongoDb.Tests;

public class QueryModelTests
{
    [Fact]
    public void Query_options_keep_the_last_sort_and_the_page()
    {
        // ThenBy replaces the descending sort rather than adding a second key. Only the last
        // expression and its direction are kept, so Ascending is true.
        var options = MongoDbQueryOptions<Order>.OrderByDescending(order => order.Number)
            .ThenBy(order => order.CustomerId)
            .Page(20, 10);

        Assert.True(options.Ascending);
        Assert.Equal("order => order.CustomerId", options.SortExpression!.ToString());
        Assert.Equal((20, 10), (options.Skip, options.Limit));
        Assert.False(MongoDbQueryOptions<Order>.OrderByDescending(order => order.Number).ThenByDescending(order => order.Total).Ascending);
    }

    [Fact]
    public void Paged_result_has_a_next_page_only_while_documents_remain()
    {
        var page = new Order[10];

        // With skip 20 and page size 10, the page ends at 30. A total of 31 leaves one more
        // document, but a total of 30 leaves none.
        Assert.True(new MongoDbPagedResult<Order> { Documents = page, Skip = 20, PageSize = 10, TotalCount = 31 }.HasNextPage);
        Assert.False(new MongoDbPagedResult<Order> { Documents = page, Skip = 20, PageSize = 10, TotalCount = 30 }.HasNextPage);
        // A page size of zero never reports a next page, even when documents remain.
        Assert.False(new MongoDbPagedResult<Order> { Documents = page, Skip = 0, PageSize = 0, TotalCount = 30 }.HasNextPage);
    }

    [Fact]
    public void Bulk_insert_result_flags_follow_the_counts()
    {
        var partial = new MongoDbBulkInsertResult<Order>(2, 1, [new Order()]);
        // With both counts zero, AllInserted is true and the Any flags are false, so an empty
        // batch counts as fully inserted.
        var none = new MongoDbBulkInsertResult<Order>(0, 0, []);

        Assert.Equal((false, true, true), (partial.AllInserted, partial.AnyInserted, partial.AnyDuplicates));
        Assert.Equal((true, false, false), (none.AllInserted, none.AnyInserted, none.AnyDuplicates));
    }
}
