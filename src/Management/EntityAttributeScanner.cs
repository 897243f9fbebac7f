using System.Reflection;

namespace TorroZo.Restme.MongoDb.Management;

/// <summary>One field of a shard key or index, as stored.</summary>
internal sealed record DbIndexField(string FieldName, int Direction = 1, bool IsHashed = false, bool IsText = false);

internal sealed record DbShardKey(List<DbIndexField> Fields);

internal sealed record DbIndexDefinition(string Name, bool IsUnique, List<DbIndexField> Fields);

internal sealed class DbBootstrapOptions
{
    public bool EnableSharding { get; init; }
}

/// <summary>
/// Reads the storage attributes of an entity type: the stored name of each member, its shard key
/// and its declared indexes.
/// </summary>
internal static class EntityAttributeScanner
{
    /// <summary>
    /// DbId gives "_id", a DbField name gives that name, a Status that the entity re-declares gives
    /// its shadow name ("order_status" for class Order), and anything else its camelCase.
    /// </summary>
    internal static string MapPropertyNameToDbField(Type entityType, string propertyName)
    {
        var property = MongoDbStrictFieldMapping.GetInstanceProperty(entityType, propertyName);
        if (property?.GetCustomAttribute<DbIdAttribute>() != null)
            return "_id";
        var fieldName = property?.GetCustomAttribute<DbFieldAttribute>()?.FieldName;
        if (!string.IsNullOrEmpty(fieldName))
            return fieldName;
        if (propertyName == nameof(BaseEntity.Status) && property != null && property.DeclaringType != typeof(BaseEntity)
            && typeof(BaseEntity).IsAssignableFrom(property.DeclaringType))
            return $"{property.DeclaringType!.Name.ToLowerInvariant()}_status";
        return char.ToLowerInvariant(propertyName[0]) + propertyName[1..];
    }

    /// <summary>The shard key, when sharding is enabled and the type declares a valid one.</summary>
    internal static DbShardKey ScanEntityForShardKey(Type entityType, DbCollectionAttribute collection, DbBootstrapOptions options)
    {
        var shardKey = entityType.GetCustomAttribute<DbShardKeyAttribute>();
        if (!options.EnableSharding || collection == null || shardKey == null || !shardKey.IsValid())
            return null;
        var fields = shardKey.IncludeRegion ? shardKey.GetShardKeyFieldsWithRegion() : shardKey.Fields;
        return new DbShardKey(MapFields(entityType, fields));
    }

    internal static List<DbIndexDefinition> ScanEntityForIndexes(Type entityType, DbBootstrapOptions options) =>
        entityType.GetCustomAttributes<DbIndexAttribute>()
            .Select(index => new DbIndexDefinition(index.Name, index.IsUnique, MapFields(entityType, index.Fields)))
            .ToList();

    private static List<DbIndexField> MapFields(Type entityType, IEnumerable<string> fields) =>
        fields.Select(field => new DbIndexField(MapPropertyNameToDbField(entityType, field))).ToList();
}
