/*
 * Builds BSON serializers for BaseEntity subclasses that re-declare Status, so each re-declared
 * Status gets its own element name. The provider returns null for any other type, which leaves it
 * to other providers, and caches one ShadowedStatusSerializer per type. That serializer builds a
 * chain of class maps from BaseEntity down to T and drops the base Status from the mapping. It
 * then hands the actual reading, writing and id handling to a class-map serializer built on that
 * chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace TorroZo.Restme.MongoDb;

public class RestmeShadowSerializationProvider : IBsonSerializationProvider
{
    public IBsonSerializer GetSerializer(Type type)
    {
        if (!typeof(BaseEntity).IsAssignableFrom(type) || type == typeof(BaseEntity))
        {
            return null;
        }

        if (!HasShadowedStatus(type))
        {
            return null;
        }

        // The serializer type is closed over the requested type through reflection, because the
        // generic argument is known only at run time.
        return SerializerCache.GetOrAdd(type, t => (IBsonSerializer)Activator.CreateInstance(typeof(ShadowedStatusSerializer<>).MakeGenericType(t)));
    }

    private static readonly ConcurrentDictionary<Type, IBsonSerializer> SerializerCache = new ConcurrentDictionary<Type, IBsonSerializer>();

    private static bool HasShadowedStatus(Type type)
    {
        // A Status re-declared by T or by any class between T and BaseEntity counts.
        return MongoDbStrictFieldMapping.GetInstanceProperty(type, "Status").DeclaringType != typeof(BaseEntity);
    }
}

public sealed class ShadowedStatusSerializer<T> : IBsonSerializer<T>, IBsonDocumentSerializer, IBsonIdProvider
    where T : BaseEntity
{
    private readonly BsonClassMapSerializer<T> _serializer;
    private readonly Dictionary<string, string> _aliasMemberNames = new Dictionary<string, string>(StringComparer.Ordinal);

    public ShadowedStatusSerializer()
    {
        // Walking up from T pushes the most derived type first. For SpecialOrder : Order :
        // BaseEntity the stack pops Order, then SpecialOrder, so each map is built after its
        // parent.
        var hierarchy = new Stack<Type>();
        for (var type = typeof(T); type != typeof(BaseEntity); type = type.BaseType)
        {
            hierarchy.Push(type);
        }

        var convention = new RestmeDbAttributeConvention();

        // --- Build base BaseEntity class map ---
        var baseMap = new BsonClassMap(typeof(BaseEntity));
        baseMap.AutoMap();
        convention.Apply(baseMap);
        // The base Status is unmapped so that only the re-declared Status properties produce
        // elements. This keeps them from clashing with the base element.
        baseMap.UnmapProperty("Status");
        // A map must be frozen before it can serve as the parent of the next one.
        baseMap.Freeze();

        // --- Build derived class maps from base down to T ---
        var parentMap = baseMap;
        while (hierarchy.Count > 0)
        {
            var classType = hierarchy.Pop();
            var classMap = new BsonClassMap(classType, parentMap);
            classMap.AutoMap();
            convention.Apply(classMap);

            var statusMap = classMap.GetMemberMap("Status");
            if (statusMap != null)
            {
                var declaredStatusProperty = classType.GetProperty("Status", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                var statusField = declaredStatusProperty?.GetCustomAttribute<DbFieldAttribute>();
                // Without a DbField name, a class named Order yields the element name
                // "order_status".
                var shadowElementName = !string.IsNullOrEmpty(statusField?.FieldName) ? statusField.FieldName : $"{classType.Name.ToLowerInvariant()}_status";
                var explicitShadowMap = classMap.DeclaredMemberMaps.FirstOrDefault(mm => mm != statusMap && mm.ElementName == shadowElementName);

                // Another declared member already writes the shadow element name, so Status is
                // dropped rather than mapped twice. Lookups of "Status" are then redirected to
                // that member, and a later class in the chain overwrites the redirection.
                if (explicitShadowMap != null)
                {
                    classMap.UnmapProperty("Status");
                    _aliasMemberNames["Status"] = explicitShadowMap.MemberName;
                }
                else
                {
                    statusMap.SetElementName(shadowElementName);
                }
            }

            classMap.Freeze();
            parentMap = classMap;
        }

        // After the loop, parentMap is the frozen map for T itself.
        _serializer = new BsonClassMapSerializer<T>(parentMap);
    }

    public Type ValueType => typeof(T);

    public T Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        return _serializer.Deserialize(context, args);
    }

    public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, T value)
    {
        _serializer.Serialize(context, args, value);
    }

    object IBsonSerializer.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        return Deserialize(context, args);
    }

    void IBsonSerializer.Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
    {
        Serialize(context, args, (T)value);
    }

    /// <summary>
    /// If the member name is not found directly, an alias is tried, so expressions that name Status
    /// can still resolve to the member that replaced it.
    /// </summary>
    public bool TryGetMemberSerializationInfo(string memberName, out BsonSerializationInfo memberSerializationInfo)
    {
        if (_serializer.TryGetMemberSerializationInfo(memberName, out memberSerializationInfo))
        {
            return true;
        }

        if (_aliasMemberNames.TryGetValue(memberName, out var aliasMemberName) &&
            _serializer.TryGetMemberSerializationInfo(aliasMemberName, out memberSerializationInfo))
        {
            return true;
        }

        return false;
    }

    public bool GetDocumentId(object document, out object id, out Type idNominalType, out IIdGenerator idGenerator)
    {
        return _serializer.GetDocumentId(document, out id, out idNominalType, out idGenerator);
    }

    public void SetDocumentId(object document, object id)
    {
        _serializer.SetDocumentId(document, id);
    }
}
