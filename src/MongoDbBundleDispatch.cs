/*
 * Runs insert and replace writes for bundle members inside a MongoDB session. The member's runtime
 * generic argument picks the record type. A per-type cached resolver turns that type into a typed
 * collection, and reflection then calls a generic core method that performs the write. Insert
 * reports a duplicate-key failure as a status instead of throwing. Replace builds its filter from
 * either a compare-exchange plan or an id-plus-condition clause, then maps the matched count to a
 * status. Every write runs in the Session of the scope passed in, such as one returned by
 * StartScopeAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

// Driver implementation of the atomic-bundle boundary: resolves the typed
// collection for each bundle member and runs its write inside the scope's session.
internal sealed class MongoDbBundleDispatch : IMongoDbBundleDispatch
{
    /// <summary>
    /// Static, so it is shared by all instances and keyed only by record type. Each cached delegate
    /// takes the database as an argument, so one entry serves any instance's database. Under
    /// contention GetOrAdd may run the factory more than once, but it keeps only one delegate.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<IMongoDatabase, object>>
        CollectionResolvers = new();

    private readonly IMongoDatabase _database;

    internal MongoDbBundleDispatch(IMongoDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// The scope is opened on the client that owns this database, not on the database itself.
    /// </summary>
    public async Task<IMongoDbDurableTransactionScope> StartScopeAsync(
        MongoDbDurabilityOptions durability,
        CancellationToken cancellationToken)
        => await MongoDbDurableTransactionScope
            .StartAsync(_database.Client, durability, cancellationToken)
            .ConfigureAwait(false);

    public async Task<MongoDbBundleMemberDispatchStatus> InsertAsync(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        CancellationToken cancellationToken)
    {
        // For example, a member of type MongoDbBundleCasMember<Order> yields Order, and that type
        // drives both collection lookup and the generic write.
        var recordType = ResolveRecordType(member);
        var collection = ResolveCollection(recordType);
        return await InvokeInsertAsync(
                recordType, scope, member, collection, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<MongoDbBundleMemberDispatchStatus> ReplaceAsync(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        CancellationToken cancellationToken)
    {
        var recordType = ResolveRecordType(member);
        var collection = ResolveCollection(recordType);
        return await InvokeReplaceAsync(
                recordType, scope, member, collection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Takes generic argument 0 of the concrete runtime type. A non-generic member fails here,
    /// before any collection is touched.
    /// </summary>
    private static Type ResolveRecordType(MongoDbBundleMember member)
    {
        var memberType = member.GetType();
        if (!memberType.IsGenericType)
            throw new ArgumentException(
                "A bundle member must carry a typed record.", nameof(member));
        return memberType.GetGenericArguments()[0];
    }

    private object ResolveCollection(Type recordType)
    {
        // The method lookup and MakeGenericMethod run once per record type. Every later call still
        // goes through MethodInfo.Invoke. A type that does not satisfy the BaseEntity constraint
        // makes MakeGenericMethod throw.
        var resolver = CollectionResolvers.GetOrAdd(recordType, type =>
        {
            var method = typeof(MongoDbBundleDispatch)
                .GetMethod(nameof(ResolveCollectionCore),
                    BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(type);
            return database => method.Invoke(null, new object[] {database})!;
        });
        return resolver(_database);
    }

    private static IMongoCollection<T> ResolveCollectionCore<T>(
        IMongoDatabase database)
        where T : BaseEntity
    {
        // The class mapping for T is registered on every resolve, before the collection is
        // fetched. The name is the attribute-mapped one, or else the lowercased type name: type
        // Order with no mapping gives "order".
        MongoClassMapConfigurator.RegisterClassMapping<T>();
        var collectionName = MongoDbAttributeMapper.GetCollectionName(typeof(T))
                             ?? typeof(T).Name.ToLowerInvariant();
        return database.GetCollection<T>(collectionName);
    }

    private static Task<MongoDbBundleMemberDispatchStatus> InvokeInsertAsync(
        Type recordType,
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        object collection,
        CancellationToken cancellationToken)
    {
        // Bridges from a runtime Type to InsertCoreAsync<T>. The collection argument must be the
        // IMongoCollection<T> produced by ResolveCollection for the same type, or Invoke cannot
        // bind it.
        var method = typeof(MongoDbBundleDispatch)
            .GetMethod(nameof(InsertCoreAsync),
                BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(recordType);
        return (Task<MongoDbBundleMemberDispatchStatus>)method.Invoke(
            null, new object[] {scope, member, collection, cancellationToken})!;
    }

    private static Task<MongoDbBundleMemberDispatchStatus> InvokeReplaceAsync(
        Type recordType,
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        object collection,
        CancellationToken cancellationToken)
    {
        // Same bridge as the insert path, targeting ReplaceCoreAsync<T> with identical argument
        // order.
        var method = typeof(MongoDbBundleDispatch)
            .GetMethod(nameof(ReplaceCoreAsync),
                BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(recordType);
        return (Task<MongoDbBundleMemberDispatchStatus>)method.Invoke(
            null, new object[] {scope, member, collection, cancellationToken})!;
    }

    private static async Task<MongoDbBundleMemberDispatchStatus> InsertCoreAsync<T>(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        IMongoCollection<T> collection,
        CancellationToken cancellationToken)
        where T : BaseEntity
    {
        // Throws if the member's role or generic type does not match T.
        var record = RequireRecord<T>(member);
        try
        {
            await collection.InsertOneAsync(
                    scope.Session, record, null, cancellationToken)
                .ConfigureAwait(false);
            return MongoDbBundleMemberDispatchStatus.Acknowledged;
        }
        catch (MongoWriteException ex) when (MongoDbAtomicWrite.IsDuplicate(ex))
        {
            // Only write errors that MongoDbAtomicWrite.IsDuplicate recognises become
            // DuplicateKey. Every other exception, including other write errors, propagates to the
            // caller.
            return MongoDbBundleMemberDispatchStatus.DuplicateKey;
        }
    }

    private static async Task<MongoDbBundleMemberDispatchStatus> ReplaceCoreAsync<T>(
        IMongoDbDurableTransactionScope scope,
        MongoDbBundleMember member,
        IMongoCollection<T> collection,
        CancellationToken cancellationToken)
        where T : BaseEntity
    {
        var record = RequireRecord<T>(member);
        // The collection's own serializer is used both to prepare the compare-exchange and to
        // render the effect condition, so field names follow the collection's mapping.
        var serializer = collection.DocumentSerializer;

        BsonDocument filter;
        T replacement;
        switch (member)
        {
            case MongoDbBundleCasMember<T> cas:
            {
                // CAS: filter by the expected version AND condition; the
                // replacement document comes from the prepared compare-exchange.
                var versionProperty =
                    MongoDbAtomicWrite.VersionPropertyExpression<T>(cas.VersionProperty);
                var plan = MongoDbAtomicWrite.PrepareCompareExchange(
                    cas.Record,
                    versionProperty,
                    cas.ExpectedVersion,
                    cas.Condition,
                    serializer);
                filter = plan.Filter;
                // The plan's replacement BsonDocument is turned back into T through the default
                // registry's serializer for T, not through collection.DocumentSerializer.
                replacement = BsonSerializer.Deserialize<T>(plan.Replacement);
                break;
            }
            case MongoDbBundleEffectMember<T> effect:
            {
                // NO version semantics: a plain replace of the document by its
                // id and optional condition. A false condition lands as the
                // zero-match verdict.
                var idDocument = record.ToBsonDocument(serializer)["_id"];
                // For a record whose _id serializes to 5 with condition x => x.Status == "Open",
                // the filter becomes {$and: [{_id: 5}, {Status: "Open"}]}, with field names
                // depending on the mapping. Without a condition, the $and holds only the _id
                // clause.
                var filterClauses = new BsonArray { new BsonDocument("_id", idDocument) };
                if (effect.Condition != null)
                {
                    var conditionFilter = new ExpressionFilterDefinition<T>(
                        effect.Condition);
                    filterClauses.Add(conditionFilter.Render(
                        new RenderArgs<T>(serializer,
                            BsonSerializer.SerializerRegistry)));
                }
                filter = new BsonDocument("$and", filterClauses);
                replacement = effect.Record;
                break;
            }
            default:
                // Guard and seal members pass RequireRecord but still land here, because replace
                // handles only CAS and effect roles.
                throw new ArgumentException(
                    "Member record type does not match its bundle member role.",
                    nameof(member));
        }

        var result = await collection.ReplaceOneAsync(
                scope.Session,
                new BsonDocumentFilterDefinition<T>(filter),
                replacement,
                (ReplaceOptions)null,
                cancellationToken)
            .ConfigureAwait(false);
        // The status comes only from MatchedCount. A CAS version mismatch or a false condition
        // both show up as ZeroMatch.
        return ClassifyReplaceResult(result);
    }

    // Acknowledged + 0 -> ZeroMatch; Acknowledged + 1 -> Acknowledged; any
    // other acknowledged matched count -> Unknown. Unacked results carry no
    // affected count -> Unknown.
    internal static MongoDbBundleMemberDispatchStatus ClassifyReplaceResult(
        ReplaceOneResult result)
    {
        if (!result.IsAcknowledged)
            return MongoDbBundleMemberDispatchStatus.Unknown;

        // A unique _id makes a count above 1 unexpected, so such a count is reported as Unknown
        // rather than as success.
        return result.MatchedCount switch
        {
            0 => MongoDbBundleMemberDispatchStatus.ZeroMatch,
            1 => MongoDbBundleMemberDispatchStatus.Acknowledged,
            _ => MongoDbBundleMemberDispatchStatus.Unknown,
        };
    }

    private static T RequireRecord<T>(MongoDbBundleMember member)
        where T : BaseEntity
    {
        // Maps each of the four roles to its Record. A member whose generic argument differs from
        // T matches no arm and throws.
        return member switch
        {
            MongoDbBundleGuardMember<T> guard => guard.Record,
            MongoDbBundleCasMember<T> cas => cas.Record,
            MongoDbBundleEffectMember<T> effect => effect.Record,
            MongoDbBundleSealMember<T> seal => seal.Record,
            _ => throw new ArgumentException(
                "Member record type does not match its bundle member role.",
                nameof(member)),
        };
    }
}
