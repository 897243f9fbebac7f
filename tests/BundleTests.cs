/*
 * These tests run bundles against a real server, each on a fresh database from the shared
 * collection fixture. They cover a bundle that commits every member, a stale compare-and-set that
 * rolls back an earlier guard, per-member conflicts reported with index, role and reason, and
 * argument checks that throw before anything is written. MongoDbAdapter and MongoDbCentre are both
 * driven through the same ExecuteBundleAsync call.
 */
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb.Tests;

[Collection(MongodCollection.Name)]
public class BundleTests(MongodStandIn mongod)
{
    /// <summary>
    /// One default options instance serves every bundle. The confirmed result below shows it
    /// resolves to Majority durability.
    /// </summary>
    private static readonly MongoDbDurabilityOptions Majority = new();

    /// <summary>
    /// The order of the members becomes their index, which is what FailedMember reports.
    /// </summary>
    private static MongoDbBundleRequest Bundle(params MongoDbBundleMember[] members) => new(members, Majority);

    private static async Task<IMongoCollection<Order>> SeedOrdersAsync(MongoDbCentre centre, params Order[] orders)
    {
        var collection = centre.GetDatabase().GetCollection<Order>("orders");
        // Seeding writes straight through the driver, outside any bundle.
        await collection.InsertManyAsync(orders);
        return collection;
    }

    [Fact]
    public async Task A_bundle_commits_every_member()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var orders = await SeedOrdersAsync(centre,
            new Order { Id = "o1", CustomerId = "c1", Version = 4 },
            new Order { Id = "o2", CustomerId = "c1", Total = 1 });

        // o1 is stored at version 4 and expected at 4, so the compare-and-set replaces it. Its
        // stored version becomes 5 and its Total becomes 7. o2's predicate Total == 1 holds, so
        // the effect sets its Total to 2.
        var result = await centre.ExecuteBundleAsync(Bundle(
            new MongoDbBundleGuardMember<Shipment>(new Shipment { Id = "s1", Status = "guarded" }),
            new MongoDbBundleCasMember<Order>(new Order { Id = "o1", CustomerId = "c1", Total = 7, Version = 4 }, nameof(Order.Version), 4),
            new MongoDbBundleEffectMember<Order>(new Order { Id = "o2", CustomerId = "c1", Total = 2 }, order => order.Total == 1),
            new MongoDbBundleSealMember<Seal>(new Seal { Id = "seal1" })));

        // A confirmed result has no failed member and no reason. Its durability surface reports
        // Majority with an unspecified read consistency.
        Assert.Equal(new MongoDbBundleResult(MongoDbBundleOutcomeStatus.Confirmed, null,
            new MongoDbDurabilitySurface(MongoDbDurabilityLevel.Majority, MongoDbReadConsistencyLevel.Unspecified, true, false), null), result);
        var journal = await orders.FindOneAsync(order => order.Id == "o1");
        Assert.Equal((5L, 7), (journal.Version, journal.Total));
        Assert.Equal(2, (await orders.FindOneAsync(order => order.Id == "o2")).Total);
        Assert.Equal("guarded", (await centre.GetDatabase().GetCollection<Shipment>("shipments").FindOneAsync(s => s.Id == "s1")).Status);
        Assert.NotNull(await centre.GetDatabase().GetCollection<Seal>("seals").FindOneAsync(s => s.Id == "seal1"));
    }

    [Fact]
    public async Task A_stale_version_conflicts_and_rolls_back_the_guard()
    {
        var adapter = new MongoDbAdapter(mongod.NewDatabase());
        // The stored version is 5 while the bundle expects 4. This mismatch makes the
        // compare-and-set at index 1 fail.
        await adapter.Database.GetCollection<Order>("orders").InsertOneAsync(new Order { Id = "o1", Version = 5 });

        var result = await adapter.ExecuteBundleAsync(Bundle(
            new MongoDbBundleGuardMember<Shipment>(new Shipment { Id = "s1" }),
            new MongoDbBundleCasMember<Order>(new Order { Id = "o1", Version = 4 }, nameof(Order.Version), 4)));

        Assert.Equal(MongoDbBundleOutcomeStatus.Conflict, result.Status);
        Assert.Equal(new MongoDbBundleMemberRef(1, MongoDbBundleMemberRole.JournalCas), result.FailedMember);
        Assert.Equal("Journal version did not match.", result.Reason);
        // The guard at index 0 had already been inserted, yet it is absent afterwards. This shows
        // all members share one transaction that is rolled back on conflict.
        Assert.Null(await adapter.Database.GetCollection<Shipment>("shipments").FindOneAsync(s => s.Id == "s1"));
    }

    [Fact]
    public async Task A_duplicate_guard_or_seal_and_an_unmatched_effect_conflict_on_that_member()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        // Pre-seeding the guard and seal ids makes the later inserts of those members hit
        // duplicate keys.
        await SeedOrdersAsync(centre, new Order { Id = "o1", Total = 1 });
        await centre.GetDatabase().GetCollection<Shipment>("shipments").InsertOneAsync(new Shipment { Id = "s1" });
        await centre.GetDatabase().GetCollection<Seal>("seals").InsertOneAsync(new Seal { Id = "seal1" });

        var guard = await centre.ExecuteBundleAsync(Bundle(new MongoDbBundleGuardMember<Shipment>(new Shipment { Id = "s1" })));
        // The effect at index 0 matches, but the seal at index 1 is a duplicate, so the conflict
        // is reported on member 1 and the effect is rolled back.
        var seal = await centre.ExecuteBundleAsync(Bundle(
            new MongoDbBundleEffectMember<Order>(new Order { Id = "o1", Total = 2 }),
            new MongoDbBundleSealMember<Seal>(new Seal { Id = "seal1" })));
        // The predicate Total == 9 fails against the stored Total of 1, so the effect matches
        // nothing and conflicts on its own.
        var effect = await centre.ExecuteBundleAsync(Bundle(
            new MongoDbBundleEffectMember<Order>(new Order { Id = "o1", Total = 3 }, order => order.Total == 9)));

        Assert.Equal((MongoDbBundleOutcomeStatus.Conflict, new MongoDbBundleMemberRef(0, MongoDbBundleMemberRole.GuardFirstWrite), "Guard record already present."),
            (guard.Status, guard.FailedMember, guard.Reason));
        Assert.Equal((MongoDbBundleOutcomeStatus.Conflict, new MongoDbBundleMemberRef(1, MongoDbBundleMemberRole.ReleaseSeal), "Release seal already present."),
            (seal.Status, seal.FailedMember, seal.Reason));
        Assert.Equal((MongoDbBundleOutcomeStatus.Conflict, new MongoDbBundleMemberRef(0, MongoDbBundleMemberRole.Effect), "Effect record did not match."),
            (effect.Status, effect.FailedMember, effect.Reason));
        // Total is still 1. Neither the rolled-back effect nor the unmatched effect changed it.
        Assert.Equal(1, (await centre.GetDatabase().GetCollection<Order>("orders").FindOneAsync(order => order.Id == "o1")).Total);
    }

    [Fact]
    public async Task A_malformed_request_throws_before_any_write()
    {
        var centre = new MongoDbCentre(mongod.NewDatabase());
        var guard = new MongoDbBundleGuardMember<Shipment>(new Shipment { Id = "s1" });

        // Each of these is rejected: an empty member list, a null member, an empty id, and a blank
        // compare-and-set field name.
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ExecuteBundleAsync(Bundle()));
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ExecuteBundleAsync(Bundle(guard, null)));
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ExecuteBundleAsync(Bundle(guard, new MongoDbBundleSealMember<Seal>(new Seal { Id = "" }))));
        await Assert.ThrowsAsync<ArgumentException>(() => centre.ExecuteBundleAsync(Bundle(guard, new MongoDbBundleCasMember<Order>(new Order { Id = "o1" }, " ", 1))));
        // The guard passed in the later calls was never written, which shows validation runs
        // before any dispatch.
        Assert.Null(await centre.GetDatabase().GetCollection<Shipment>("shipments").FindOneAsync(s => s.Id == "s1"));
    }
}
