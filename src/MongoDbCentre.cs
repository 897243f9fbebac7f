using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// The database context that the centre extensions run against. Constructing one configures the
/// project's class mappings, so entities are stored under their element names from the first write.
/// </summary>
public sealed class MongoDbCentre
{
    private readonly IMongoDatabase _database;

    public MongoDbCentre(IMongoDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        MongoClassMapConfigurator.ConfigureClassMappings();
        _database = database;
    }

    public IMongoDatabase GetDatabase() => _database;
}

/// <summary>
/// The adapter's view of the same database context, for the adapter extensions.
/// </summary>
public sealed class MongoDbAdapter
{
    public MongoDbAdapter(IMongoDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        MongoClassMapConfigurator.ConfigureClassMappings();
        Database = database;
    }

    public IMongoDatabase Database { get; }
}
