namespace TorroZo.Restme.Abstractions;

/// <summary>Names the collection that stores the entity.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DbCollectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>Stores the member under FieldName, or leaves it unstored when Ignore is set.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DbFieldAttribute(string fieldName = null) : Attribute
{
    public string FieldName { get; } = fieldName;

    public bool Ignore { get; set; }
}

/// <summary>Leaves the member unstored.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DbFieldIgnore : Attribute;

/// <summary>Marks the member stored as the document identity, "_id".</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DbIdAttribute : Attribute;

/// <summary>Declares an index over member names, in order.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DbIndexAttribute(string name, params string[] fields) : Attribute
{
    public string Name { get; } = name;

    public string[] Fields { get; } = fields;

    public bool IsUnique { get; set; }
}

/// <summary>
/// Declares the shard key over member names, in order; with IncludeRegion the region field comes
/// first ("regionHash" when HashRegion, else "region").
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DbShardKeyAttribute(params string[] fields) : Attribute
{
    public string[] Fields { get; } = fields;

    public bool IncludeRegion { get; set; }

    public bool HashRegion { get; set; }

    public bool IsValid() =>
        Fields is not null
        && (Fields.Length > 0 || IncludeRegion)
        && Fields.All(field => !string.IsNullOrWhiteSpace(field));

    public string[] GetShardKeyFieldsWithRegion() =>
        [HashRegion ? "regionHash" : "region", .. Fields];
}
