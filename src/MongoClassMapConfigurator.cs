using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using TorroZo.Restme.MongoDb.Management;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Installs the project's BSON mapping: the shadow provider for entities that re-declare Status,
/// and the attribute naming for the class maps of every other BaseEntity type.
/// </summary>
internal static class MongoClassMapConfigurator
{
    private static readonly RestmeShadowSerializationProvider ShadowProvider = new();

    private static readonly Lazy<bool> Configured = new(() =>
    {
        BsonSerializer.RegisterSerializationProvider(ShadowProvider);
        ConventionRegistry.Register(
            "TorroZo.Restme.MongoDb",
            new ConventionPack { new RestmeDbAttributeConvention() },
            type => typeof(BaseEntity).IsAssignableFrom(type));
        return true;
    });

    public static void ConfigureClassMappings() => _ = Configured.Value;

    /// <summary>
    /// Registers T's class map once. A type the shadow provider serves is left to it.
    /// </summary>
    public static void RegisterClassMapping<T>()
    {
        ConfigureClassMappings();
        if (ShadowProvider.GetSerializer(typeof(T)) is null)
            BsonClassMap.TryRegisterClassMap<T>();
    }
}

/// <summary>
/// Unmaps DbFieldIgnore and DbField(Ignore) members, maps DbId to "_id" and names every other
/// member by the entity scanner's rule.
/// </summary>
internal sealed class RestmeDbAttributeConvention : ConventionBase, IClassMapConvention
{
    public void Apply(BsonClassMap classMap)
    {
        foreach (var memberMap in classMap.DeclaredMemberMaps.ToList())
        {
            var member = memberMap.MemberInfo;
            if (member.GetCustomAttribute<DbFieldIgnore>() != null || member.GetCustomAttribute<DbFieldAttribute>()?.Ignore == true)
                classMap.UnmapMember(member);
            else if (member.GetCustomAttribute<DbIdAttribute>() != null)
                classMap.SetIdMember(memberMap);
            else
                memberMap.SetElementName(EntityAttributeScanner.MapPropertyNameToDbField(classMap.ClassType, member.Name));
        }
    }
}

internal static class MongoDbAttributeMapper
{
    /// <summary>The DbCollection name of the type, or null when it declares none.</summary>
    internal static string GetCollectionName(Type type) =>
        type.GetCustomAttribute<DbCollectionAttribute>()?.Name;
}

internal static class MongoDbCollectionImplementation
{
    /// <summary>
    /// A CLR update value as a BsonValue; a value the BSON type mapper cannot convert throws.
    /// </summary>
    internal static BsonValue ConvertToBsonValue(object value) => BsonTypeMapper.MapToBsonValue(value);
}
