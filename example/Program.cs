// Runs the library's main jobs once each against the MongoDB server named by the connection string.
// Usage: dotnet run --project example -- "mongodb://127.0.0.1:27017/?directConnection=true"
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;

// The program needs exactly one argument, the connection string. Any other count prints usage and
// returns exit code 2 before a client is created.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: TorroZo.Restme.MongoDb.Example <connection string>");
    return 2;
}

// The using declaration disposes the client when the top-level program ends, after every await
// below has finished.
using var client = new MongoClient(args[0]);
var centre = new MongoDbCentre(client.GetDatabase("restme_example"));
// The "N" format writes the GUID as 32 hex digits with no hyphens. Adding it to every id keeps
// repeated runs against the same database from colliding on existing ids.
var run = Guid.NewGuid().ToString("N");
var accountId = $"account-{run}";
// The account is seeded at version 1 with balance 100. That version is what each bundle's
// compare-and-set member expects to find.
await centre.GetDatabase().GetCollection<Account>("accounts")
    .InsertOneAsync(new Account { Id = accountId, Version = 1, Balance = 100 });

// Each bundle inserts a new transfer as a guard, then replaces the account only if its Version is
// still 1. The bundle tests show a confirmed compare-and-set stores the version one higher, so the
// first call leaves version 2.
MongoDbBundleRequest TransferBundle(string transferId) => new(
[
    new MongoDbBundleGuardMember<Transfer>(new Transfer { Id = transferId, Status = "started" }),
    new MongoDbBundleCasMember<Account>(new Account { Id = accountId, Version = 1, Balance = 70 }, nameof(Account.Version), 1),
], new MongoDbDurabilityOptions());
Console.WriteLine($"Bundle: {await centre.ExecuteBundleAsync(TransferBundle($"transfer-{run}-1"))}");
// Because the first bundle moved the version past 1, this bundle fails the version check. It
// conflicts on member 1, and its guard insert is rolled back even though its transfer id is new.
Console.WriteLine($"Stale bundle: {await centre.ExecuteBundleAsync(TransferBundle($"transfer-{run}-2"))}");

// The reconciliation calls run in this order: record a pending observation, read it back, then
// conclude it with a verdict.
var operationId = Guid.NewGuid();
Console.WriteLine($"Recorded: {await centre.RecordReconciliationObservationAsync(operationId)}");
Console.WriteLine($"Read: {await centre.ReadReconciliationObservationAsync(operationId)}");
// The last two arguments are the evidence reference followed by the authorization reference. Both
// must be non-blank.
Console.WriteLine($"Verdict: {await centre.ApplyReconciliationVerdictAsync(operationId, MongoDbReconciliationVerdict.ConfirmedCommitted, "ledger-check", "operator")}");

// Show writes each key and value in the dictionary's enumeration order. Nested values print
// through their own ToString.
static string Show(Dictionary<string, object> document) =>
    "{ " + string.Join(", ", document.Select(element => $"{element.Key}: {element.Value}")) + " }";
// The untyped query does no name mapping, so its filters must use stored element names such as
// "_id".
var accounts = centre.GetCollectionQuery("accounts");
Console.WriteLine($"Find: {Show(await accounts.FindOneAsync(new() { ["_id"] = accountId }))}");
// Stages run in list order: first keep the one account, then project balance and version.
// MongoDB's $project also keeps _id unless it is excluded.
var totals = await accounts.AggregateAsync(
[
    new() { ["$match"] = new Dictionary<string, object> { ["_id"] = accountId } },
    new() { ["$project"] = new Dictionary<string, object> { ["balance"] = 1, ["version"] = 1 } },
]);
Console.WriteLine($"Aggregate: {string.Join(", ", totals.Select(Show))}");

// Transfer re-declares Status with a DbField attribute, so this resolves to that attribute's name
// rather than the property name.
Console.WriteLine($"Transfer.Status is stored as: {MongoDbStrictFieldMapping.ResolveElementName(typeof(Transfer), nameof(Transfer.Status))}");
return 0;

[DbCollection("accounts")]
public sealed class Account : BaseEntity
{
    /// <summary>
    /// Version is the element that the bundle's compare-and-set member compares and advances.
    /// </summary>
    public long Version { get; set; }

    public int Balance { get; set; }
}

/// <summary>Re-declares Status, stored under its DbField name.</summary>
[DbCollection("transfers")]
public sealed class Transfer : BaseEntity
{
    [DbField("transfer_state")]
    public new string Status { get; set; }
}
