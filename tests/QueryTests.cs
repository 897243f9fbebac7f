/*
 * These tests run against a real server. They cover the untyped dictionary query on BsonDocuments,
 * and the typed find overloads on Order that take either a dictionary of stored names or a lambda
 * over properties.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb.Tests;

[Collection(MongodCollection.Name)]
public class QueryTests(MongodStandIn mongod)
{
    [Fact]
    public async Task Collection_query_finds_and_aggregates_with_dictionaries()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        // Three items are seeded with int32 ids and prices: two tools priced 5 and 7, and one food
        // priced 2.
        await centre.GetDatabase().GetCollection<BsonDocument>("items").InsertManyAsync(
        [
            new BsonDocument { { "_id", 1 }, { "kind", "tool" }, { "price", 5 } },
            new BsonDocument { { "_id", 2 }, { "kind", "tool" }, { "price", 7 } },
            new BsonDocument { { "_id", 3 }, { "kind", "food" }, { "price", 2 } },
        ]);
        var query = centre.GetCollectionQuery("items");

        var one = await query.FindOneAsync(new() { ["kind"] = "food" });
        // The nested dictionary becomes a sub-document, giving the filter { price: { $gt: 4 } }.
        // Only ids 1 and 2 match.
        var many = await query.FindManyAsync(new() { ["price"] = new Dictionary<string, object> { ["$gt"] = 4 } });
        // Grouping by kind and summing price gives food 2 and tool 5 + 7 = 12. Sorting _id
        // ascending then puts food first.
        var totals = await query.AggregateAsync(
        [
            new() { ["$group"] = new Dictionary<string, object> { ["_id"] = "$kind", ["total"] = new Dictionary<string, object> { ["$sum"] = "$price" } } },
            new() { ["$sort"] = new Dictionary<string, object> { ["_id"] = 1 } },
        ]);

        // ToDictionary returns plain .NET ints and strings, so equality against int and string
        // literals holds.
        Assert.Equal(new Dictionary<string, object> { ["_id"] = 3, ["kind"] = "food", ["price"] = 2 }, one);
        Assert.Equal([1, 2], many.Select(item => item["_id"]));
        // The (int) cast works because MongoDB's $sum over int32 values stays int32 when the total
        // fits.
        Assert.Equal([("food", 2), ("tool", 12)], totals.Select(total => ((string)total["_id"], (int)total["total"])));
        Assert.Null(await query.FindOneAsync(new() { ["kind"] = "none" }));
    }

    [Fact]
    public async Task Typed_finds_take_dictionary_and_expression_filters()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var orders = centre.GetDatabase().GetCollection<Order>("orders");
        await orders.InsertManyAsync(
        [
            new Order { Id = "o1", CustomerId = "c1", Number = "n1", Total = 3 },
            new Order { Id = "o2", CustomerId = "c1", Number = "n2", Total = 9 },
            new Order { Id = "o3", CustomerId = "c2", Number = "n3", Total = 4 },
        ]);

        // The dictionary filter for the typed find uses stored names, such as order_number for
        // Number.
        Assert.Equal("o2", (await orders.FindOneAsync(new Dictionary<string, object> { ["order_number"] = "n2" })).Id);
        Assert.Equal(["o1", "o2"], (await orders.FindManyAsync(new Dictionary<string, object> { ["customerId"] = "c1" })).Select(order => order.Id));
        Assert.Equal("n3", (await orders.FindOneAsync(order => order.CustomerId == "c2")).Number);
        // Total > 3 excludes o1 at 3 and keeps o2 at 9 and o3 at 4.
        Assert.Equal(["o2", "o3"], (await orders.FindManyAsync(order => order.Total > 3)).Select(order => order.Id));
        Assert.Null(await orders.FindOneAsync(order => order.Number == "none"));
    }
}
