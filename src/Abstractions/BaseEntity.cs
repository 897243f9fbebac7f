namespace TorroZo.Restme.Abstractions;

/// <summary>
/// The stored entity every collection of this part holds: an identity, the region it lives in and
/// its status. A derived entity may re-declare Status; it is then stored under its own shadow name.
/// </summary>
public abstract class BaseEntity
{
    [DbId]
    public string Id { get; set; }

    public string Region { get; set; }

    public string Status { get; set; }
}

/// <summary>
/// Identity checks written as members of the identity string.
/// </summary>
public static class EntityIdExtensions
{
    public static bool IsNullOrEmpty(this string id) => string.IsNullOrEmpty(id);

    extension(string id)
    {
        public bool IsEmpty => string.IsNullOrEmpty(id);
    }
}
