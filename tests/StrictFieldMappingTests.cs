/*
 * These tests exercise the static strict mapping helpers. They cover resolving a property name or
 * a stored name to the stored element name, rewriting update documents, listing every element a
 * filter plus update touches, and checking a shard key against a unique index. Every refusal is a
 * MongoDbStrictMappingException whose Failure kind the helper pulls out. A blank update is the one
 * case that fails with plain ArgumentException instead.
 */
using MongoDB.Bson;

namespace TorroZo.Restme.MongoDb.Tests;

public class StrictFieldMappingTests
{
    /// <summary>
    /// Assert.Throws matches the exact exception type, so a subclass would fail the test.
    /// </summary>
    private static MongoDbStrictMappingFailure FailureOf(Action action) =>
        Assert.Throws<MongoDbStrictMappingException>(action).Failure;

    [Fact]
    public void ResolveElementName_maps_clr_and_stored_names_to_the_stored_name()
    {
        // Both the property name and the stored name resolve to the stored name. Id resolves to
        // _id.
        Assert.Equal("order_number", MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Number"));
        Assert.Equal("order_number", MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "order_number"));
        Assert.Equal("customerId", MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "CustomerId"));
        Assert.Equal("_id", MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Id"));
        Assert.Equal("region", MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Region"));
        Assert.Equal("shipment_status", MongoDbStrictFieldMapping.ResolveElementName(typeof(Shipment), "Status"));
        Assert.Equal("shipment_status", MongoDbStrictFieldMapping.ResolveElementName(typeof(Shipment), "shipment_status"));
    }

    [Fact]
    public void ResolveElementName_rejects_unmapped_ignored_and_ambiguous_members()
    {
        // Whitespace is UnresolvedName and an unknown member is MemberNotMapped. Scratch and Draft
        // are MemberIgnored, and Code on Swapped is InconsistentMapping.
        Assert.Equal(MongoDbStrictMappingFailure.UnresolvedName, FailureOf(() => MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), " ")));
        Assert.Equal(MongoDbStrictMappingFailure.MemberNotMapped, FailureOf(() => MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Missing")));
        Assert.Equal(MongoDbStrictMappingFailure.MemberIgnored, FailureOf(() => MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Scratch")));
        Assert.Equal(MongoDbStrictMappingFailure.MemberIgnored, FailureOf(() => MongoDbStrictFieldMapping.ResolveElementName(typeof(Order), "Draft")));
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping, FailureOf(() => MongoDbStrictFieldMapping.ResolveElementName(typeof(Swapped), "Code")));
    }

    [Fact]
    public void ResolveFilterAndUpdateElementNames_lists_filter_paths_then_update_names()
    {
        // The filter's paths come first and the update's names second, giving customerId and then
        // order_number.
        var names = MongoDbStrictFieldMapping.ResolveFilterAndUpdateElementNames<Order>(
            order => order.CustomerId == "c1",
            new Dictionary<string, object> { ["$set"] = new Dictionary<string, object> { ["Number"] = "n2" } });

        Assert.Equal(["customerId", "order_number"], names);
    }

    [Fact]
    public void MapUpdateDocument_renames_fields_and_converts_values()
    {
        // $set keys are renamed to stored names, and in $rename both the key and its string target
        // are mapped. The long 3 stays NumberLong.
        var update = MongoDbStrictFieldMapping.MapUpdateDocument<Order>(new Dictionary<string, object>
        {
            ["$set"] = new Dictionary<string, object> { ["Number"] = "n2", ["Version"] = 3L },
            ["$rename"] = new Dictionary<string, object> { ["CustomerId"] = "Number" },
        });

        Assert.Equal(BsonDocument.Parse("{ $set: { order_number: 'n2', version: NumberLong(3) }, $rename: { customerId: 'order_number' } }"), update);
    }

    [Fact]
    public void Update_mapping_rejects_what_the_strict_path_does_not_allow()
    {
        static Dictionary<string, object> Update(string op, string field, object value) =>
            new() { [op] = new Dictionary<string, object> { [field] = value } };

        // $push is not an allowed operator and is refused.
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.MapUpdateDocument<Order>(Update("$push", "Number", "x"))));
        // An operator without the leading $ is treated as an unresolved name.
        Assert.Equal(MongoDbStrictMappingFailure.UnresolvedName,
            FailureOf(() => MongoDbStrictFieldMapping.MapUpdateDocument<Order>(Update("set", "Number", "x"))));
        // A $rename target must be a string, so 5 is refused.
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.MapUpdateDocument<Order>(Update("$rename", "Number", 5))));
        Assert.Equal(MongoDbStrictMappingFailure.MemberNotMapped,
            FailureOf(() => MongoDbStrictFieldMapping.MapUpdateDocument<Order>(Update("$rename", "Number", "Missing"))));
        // Number and order_number both resolve to order_number, and two writes to one element are
        // refused.
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.MapUpdateDocument<Order>(new Dictionary<string, object>
            {
                ["$set"] = new Dictionary<string, object> { ["Number"] = "a", ["order_number"] = "b" },
            })));
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.ResolveFilterAndUpdateElementNames<Order>(
                order => order.Total > 1, Update("$set", "Number", new Swapped()))));
        // An empty update document fails with plain ArgumentException rather than a mapping
        // failure.
        Assert.Throws<ArgumentException>(() => MongoDbStrictFieldMapping.ResolveFilterAndUpdateElementNames<Order>(
            order => order.Total > 1, new Dictionary<string, object>()));
    }

    [Fact]
    public void ValidateShardKeyAndUniqueIndexPrefix_returns_the_stored_shard_key()
    {
        // With no index given, the call returns the stored shard key. A unique index must begin
        // with those same elements, in order.
        Assert.Equal(["region", "customerId"], MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(typeof(Order)));
        Assert.Equal(["region", "customerId"], MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(
            typeof(Order), ["region", "customerId", "order_number"]));
    }

    [Fact]
    public void ValidateShardKeyAndUniqueIndexPrefix_rejects_keys_that_disagree()
    {
        // ["customerId"] lacks the leading region element, so it does not start with the shard
        // key.
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(typeof(Order), ["customerId"])));
        Assert.Equal(MongoDbStrictMappingFailure.InconsistentMapping,
            FailureOf(() => MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(typeof(Ledger))));
        Assert.Equal(MongoDbStrictMappingFailure.UnresolvedName,
            FailureOf(() => MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(typeof(Note))));
        Assert.Equal(MongoDbStrictMappingFailure.UnresolvedName,
            FailureOf(() => MongoDbStrictFieldMapping.ValidateShardKeyAndUniqueIndexPrefix(typeof(Shipment))));
    }
}
