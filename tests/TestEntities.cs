namespace TorroZo.Restme.MongoDb.Tests;

[DbCollection("orders")]
[DbShardKey(nameof(CustomerId), IncludeRegion = true)]
[DbIndex("region_customer_number", "region", nameof(CustomerId), nameof(Number), IsUnique = true)]
public sealed class Order : BaseEntity
{
    public string CustomerId { get; set; }

    [DbField("order_number")]
    public string Number { get; set; }

    public long Version { get; set; }

    public int Total { get; set; }

    [DbFieldIgnore]
    public string Scratch { get; set; }

    [DbField(Ignore = true)]
    public string Draft { get; set; }
}

/// <summary>Re-declares Status: stored as "shipment_status".</summary>
[DbCollection("shipments")]
public sealed class Shipment : BaseEntity
{
    public new string Status { get; set; }
}

/// <summary>Re-declares Status under a DbField name.</summary>
public sealed class Parcel : BaseEntity
{
    [DbField("parcel_state")]
    public new string Status { get; set; }
}

/// <summary>Re-declares Status for the classes below it.</summary>
public class Consignment : BaseEntity
{
    public new string Status { get; set; }
}

/// <summary>Inherits the re-declared Status without declaring its own.</summary>
public sealed class Freight : Consignment;

/// <summary>"Code" is the CLR name of one member and the stored name of another.</summary>
public sealed class Swapped : BaseEntity
{
    [DbField("Code")]
    public string Label { get; set; }

    public string Code { get; set; }
}

/// <summary>Region is hashed into the shard key; the unique index does not lead with it.</summary>
[DbCollection("ledgers")]
[DbShardKey(nameof(Account), IncludeRegion = true, HashRegion = true)]
[DbIndex("account_region", nameof(Account), "regionHash", IsUnique = true)]
public sealed class Ledger : BaseEntity
{
    public string Account { get; set; }
}

[DbCollection("notes")]
[DbShardKey(nameof(Topic))]
[DbIndex("topic", nameof(Topic))]
public sealed class Note : BaseEntity
{
    public string Topic { get; set; }
}

[DbCollection("seals")]
public sealed class Seal : BaseEntity;
