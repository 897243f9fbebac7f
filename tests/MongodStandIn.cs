using System.Diagnostics;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb.Tests;

/// <summary>
/// Starts the MongoDB stand-in (stubs/mongod) on a free port of 127.0.0.1 for the tests that need a
/// server, and stops it when they are done. Each test takes a database of its own.
/// </summary>
public sealed class MongodStandIn : IDisposable
{
    private readonly Process _process;

    public MongodStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "mongod", "server.js")))
            root = root.Parent ?? throw new InvalidOperationException("stubs/mongod/server.js not found.");
        _process = Process.Start(new ProcessStartInfo("node", [Path.Combine(root.FullName, "stubs", "mongod", "server.js"), "0"])
        {
            RedirectStandardOutput = true,
        })!;
        var port = _process.StandardOutput.ReadLine()?.Split(':').Last()
                   ?? throw new InvalidOperationException("The stand-in did not start.");
        Client = new MongoClient($"mongodb://127.0.0.1:{port}/?directConnection=true");
    }

    public MongoClient Client { get; }

    public IMongoDatabase NewDatabase() => Client.GetDatabase("t" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Client.Dispose();
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class MongodCollection : ICollectionFixture<MongodStandIn>
{
    public const string Name = "mongod";
}
