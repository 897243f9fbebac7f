/*
 * These tests check how a Status property re-declared with "new" is stored. It must be written
 * under a class-specific element name instead of the plain name, and it must read back into the
 * re-declaring property. Covered cases are a name chosen by class mapping, a DbField name, and a
 * re-declaration inherited from a base class.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace TorroZo.Restme.MongoDb.Tests;

public class ShadowSerializationTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so class mapping is configured before every
    /// test, more than once in one process.
    /// </summary>
    public ShadowSerializationTests() => MongoClassMapConfigurator.ConfigureClassMappings();

    [Fact]
    public void Redeclared_status_is_stored_under_its_shadow_name_and_read_back()
    {
        var stored = new Shipment { Id = "s1", Region = "eu", Status = "sent" }.ToBsonDocument();

        // Comparing the whole document also proves that no plain "status" element is written.
        Assert.Equal(BsonDocument.Parse("{ _id: 's1', region: 'eu', shipment_status: 'sent' }"), stored);
        Assert.Equal("sent", BsonSerializer.Deserialize<Shipment>(stored).Status);
    }

    [Fact]
    public void Redeclared_status_with_a_field_name_is_stored_under_that_name()
    {
        var stored = new Parcel { Id = "p1", Status = "lost" }.ToBsonDocument();

        Assert.Equal("lost", stored["parcel_state"].AsString);
        Assert.False(stored.Contains("status"));
        Assert.Equal("lost", BsonSerializer.Deserialize<Parcel>(stored).Status);
    }

    [Fact]
    public void Status_redeclared_by_a_base_class_is_stored_under_that_class_name()
    {
        // Freight gets its re-declared Status from a base class, and the element name follows that
        // base class.
        var stored = new Freight { Id = "f1", Region = "eu", Status = "held" }.ToBsonDocument();

        Assert.Equal(BsonDocument.Parse("{ _id: 'f1', region: 'eu', consignment_status: 'held' }"), stored);
        Assert.Equal("held", BsonSerializer.Deserialize<Freight>(stored).Status);
    }
}
