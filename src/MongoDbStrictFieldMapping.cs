/*
 * Turns CLR member names from typed filters and update dictionaries into BSON element names, and
 * refuses any name on which the driver's registered serializer, the entity attributes and the
 * entity scanner disagree. Entry points first configure and register class maps and fetch the
 * serializer from the registry. ResolveElementName then checks one member against that serializer
 * and against every mapping on the type. PrepareStrictUpdate gathers property paths from the
 * filter expression, renders the filter with the collection serializer, checks the rendered paths
 * against the resolved ones and converts the update through an operator allowlist. Entities with a
 * DbShardKey attribute also get their shard key and unique indexes compared with the scanner's
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb.Management;

namespace TorroZo.Restme.MongoDb
{
    /// <summary>
    /// Resolves strict filter and update member paths through the same
    /// serializer used by the mongo-csharp-driver.
    /// </summary>
    public static class MongoDbStrictFieldMapping
    {
        /// <summary>
        /// Operators accepted as top-level update keys. Matching is ordinal, so "$Set" is rejected,
        /// and any operator not listed here, such as "$push", makes MapUpdateDocument throw
        /// InconsistentMapping.
        /// </summary>
        private static readonly HashSet<string> AllowedUpdateOperators = new HashSet<string>(StringComparer.Ordinal)
        {
            "$set", "$unset", "$inc", "$mul", "$min", "$max", "$currentDate", "$pop", "$rename"
        };

        public static string ResolveElementName(System.Type entityType, string memberName)
        {
            // Null, empty and whitespace names fail here, before GetSerializer registers class
            // maps for the type.
            if (string.IsNullOrWhiteSpace(memberName))
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName, "A member name is required.");
            return ResolveElementName(entityType, memberName, GetSerializer(entityType));
        }

        private static string ResolveElementName(System.Type entityType, string memberName, MongoDB.Bson.Serialization.IBsonSerializer serializer)
        {
            // The name is tried both as a CLR property name and as a serialized element name, so a
            // caller may pass either one. If property A serializes to "b" while a separate
            // property named "b" also exists, the two lookups find different properties and the
            // name is rejected as ambiguous.
            var property = GetInstanceProperty(entityType, memberName);
            var serializedProperty = FindPropertyBySerializedName(entityType, memberName, serializer);
            if (property != null && serializedProperty != null && property != serializedProperty)
                throw MappingMismatch("A field name matches both a CLR member and another serialized member.");
            property = property ?? serializedProperty
                ?? throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.MemberNotMapped, "The field is not mapped.");
            var fieldAttribute = property.GetCustomAttribute<DbFieldAttribute>();
            // Properties that are ignored by attribute are refused even when the serializer still
            // maps them.
            if (property.GetCustomAttribute<DbFieldIgnore>() != null || (fieldAttribute?.Ignore ?? false))
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.MemberIgnored, $"Member '{memberName}' is not persisted and cannot take part in a strict mapping.");

            var documentSerializer = serializer as MongoDB.Bson.Serialization.IBsonDocumentSerializer;
            // The lookup uses the CLR property name, whichever way the property was found. A
            // serializer that is not a document serializer counts as unmapped.
            if (documentSerializer == null || !documentSerializer.TryGetMemberSerializationInfo(property.Name, out var info))
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.MemberNotMapped, $"Member '{memberName}' is not serialized on entity type '{entityType.Name}'.");
            // Every mapping on the type is checked, not only this member, so one conflicting
            // property anywhere makes every member of the type fail to resolve.
            ValidateSerializedMappings(entityType, documentSerializer);

            var elementName = info.ElementName;
            // The result must name one top-level field. A dot would make it a nested path and a
            // leading '$' would read as an operator.
            if (string.IsNullOrEmpty(elementName) || elementName.Contains('.') || elementName.StartsWith('$'))
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName, $"Member '{memberName}' does not serialize to a writable top-level element.");

            var configuredName = fieldAttribute?.FieldName;
            // There are four cross-checks: an explicit DbField name must equal the serialized
            // name, "_id" may only come from a DbId property, a DbId property must serialize to
            // "_id", and Region must match the scanner's field name.
            if ((!string.IsNullOrEmpty(configuredName) && elementName != configuredName)
                || (elementName == "_id" && property.GetCustomAttribute<DbIdAttribute>() == null)
                || (property.GetCustomAttribute<DbIdAttribute>() != null && elementName != "_id")
                || (property.Name == nameof(BaseEntity.Region)
                    && elementName != Management.EntityAttributeScanner.MapPropertyNameToDbField(entityType, nameof(BaseEntity.Region))))
                throw MappingMismatch("A declared field disagrees with its BSON mapping.");

            return elementName;
        }

        private static MongoDbStrictMappingException MappingMismatch(string message)
            => new(MongoDbStrictMappingFailure.InconsistentMapping, message);

        /// <summary>
        /// Matching is exact and ordinal. No match or a non-document serializer returns null, and
        /// more than one persisted property with that element name throws. The same name declared at
        /// two inheritance levels counts once, as the most derived one.
        /// </summary>
        private static PropertyInfo FindPropertyBySerializedName(System.Type entityType, string exactElementName, MongoDB.Bson.Serialization.IBsonSerializer serializer)
        {
            if (serializer is not MongoDB.Bson.Serialization.IBsonDocumentSerializer documentSerializer) return null;
            var matches = new List<PropertyInfo>();
            foreach (var property in EnumerateProperties(entityType))
            {
                if (property.GetCustomAttribute<DbFieldIgnore>() != null) continue;
                var fieldAttribute = property.GetCustomAttribute<DbFieldAttribute>();
                // EnumerateProperties yields the most derived level first. A name already in
                // matches is therefore a base declaration hidden by a derived one, and skipping it
                // keeps the derived property.
                if (fieldAttribute?.Ignore == true || !documentSerializer.TryGetMemberSerializationInfo(property.Name, out var info)
                    || !string.Equals(info.ElementName, exactElementName, StringComparison.Ordinal)
                    || matches.Exists(match => match.Name == property.Name))
                    continue;
                matches.Add(property);
            }
            return matches.Count switch
            {
                0 => null,
                1 => matches[0],
                _ => throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping, $"Serialized field '{exactElementName}' resolves to multiple members on '{entityType.Name}'.")
            };
        }

        /// <summary>
        /// Walks from the type up to, but not including, object, yielding the public instance
        /// properties each level declares itself. A property redeclared with 'new' therefore comes
        /// out once per level, most derived first.
        /// </summary>
        private static IEnumerable<PropertyInfo> EnumerateProperties(System.Type entityType)
        {
            for (var current = entityType; current != null && current != typeof(object); current = current.BaseType)
                foreach (var property in current.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    yield return property;
        }

        /// <summary>
        /// Resolves filter member serialized paths and update keys with the
        /// same mongo-csharp-driver serializer while retaining ordered fields.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> ResolveFilterAndUpdateElementNames<T>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> filter,
            System.Collections.Generic.Dictionary<string, object> update) where T : BaseEntity
            => PrepareStrictUpdate(filter, update, GetSerializer<T>(typeof(T))).resolved;

        /// <summary>
        /// The returned list holds the distinct filter paths first, then every update field and
        /// $rename target in order, and repeats are not removed from that second part.
        /// </summary>
        internal static (MongoDB.Bson.BsonDocument filter, MongoDB.Bson.BsonDocument update, System.Collections.Generic.IReadOnlyList<string> resolved)
            PrepareStrictUpdate<T>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> filter,
            System.Collections.Generic.Dictionary<string, object> update,
            MongoDB.Bson.Serialization.IBsonSerializer<T> collectionSerializer) where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(filter);
            ArgumentNullException.ThrowIfNull(update);
            if (update.Count == 0)
                throw new ArgumentException("A non-empty update document is required.", nameof(update));
            // The registry serializer and the caller's collection serializer must give the same
            // element name for every field, or resolution throws.
            var installed = GetSerializer<T>(typeof(T));

            var resolved = new List<string>();
            string ResolveField(string field) => ResolveMatchingField(typeof(T), field, installed, collectionSerializer);

            MongoDB.Bson.BsonDocument renderedFilter;
            MongoDB.Bson.BsonDocument renderedUpdate;
            try
            {
                // Paths are resolved before rendering. The rendered filter check at the next step
                // sees only filter paths, because update names are appended after it.
                resolved = CollectFilterPaths(filter)
                    .Select(path => ResolveFilterPath<T>(path, installed, collectionSerializer))
                    .Distinct(StringComparer.Ordinal).ToList();
                // Rendering uses the collection serializer, so the element names checked here are
                // the ones the query actually sends.
                renderedFilter = new ExpressionFilterDefinition<T>(filter)
                    .Render(new RenderArgs<T>(collectionSerializer, MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry));
                ValidateRenderedFilterPaths(renderedFilter, resolved);
                renderedUpdate = MapUpdateDocument(update, ResolveField, resolved);
            }
            catch (MongoDbStrictMappingException)
            {
                // Strict mapping failures keep their own category and message.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged instead of being reported as a mapping
                // failure.
                throw;
            }
            catch (Exception)
            {
                // Any other rendering or conversion error becomes a generic InconsistentMapping,
                // and the original exception is not attached.
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping, "Typed filter rendering or update value conversion failed strict validation.");
            }

            // The shard check runs only for entities with the attribute. It resolves names through
            // both serializers, and its returned field list is discarded here.
            if (typeof(T).GetCustomAttribute<DbShardKeyAttribute>() != null)
                ValidateShardKeyAndUniqueIndexPrefix(typeof(T), ResolveField, expectedUniqueIndexFields: null);
            return (renderedFilter, renderedUpdate, resolved);
        }

        /// <summary>
        /// Resolves the name through each serializer separately and returns the installed name only
        /// when both results agree.
        /// </summary>
        private static string ResolveMatchingField(System.Type type, string field,
            MongoDB.Bson.Serialization.IBsonSerializer installed, MongoDB.Bson.Serialization.IBsonSerializer collection)
        {
            var installedName = ResolveElementName(type, field, installed);
            if (ResolveElementName(type, field, collection) != installedName)
                throw MappingMismatch("The collection serializer and installed mapping disagree.");
            return installedName;
        }

        /// <summary>
        /// Follows a member chain one level at a time. For x =&gt; x.Address.City, "Address"
        /// resolves on T, then the serializers and the type switch to those of the Address member,
        /// so "City" resolves against the nested type. If those serialize as "addr" and "city", the
        /// result is "addr.city".
        /// </summary>
        private static string ResolveFilterPath<T>(PropertyInfo[] path,
            MongoDB.Bson.Serialization.IBsonSerializer installed, MongoDB.Bson.Serialization.IBsonSerializer collection)
        {
            var type = typeof(T);
            var segments = new List<string>();
            foreach (var segment in path)
            {
                // The expression's PropertyInfo must be the one a by-name lookup finds first. A
                // hidden base property reached through a cast is a different PropertyInfo and is
                // rejected.
                if (GetInstanceProperty(type, segment.Name) != segment)
                    throw MappingMismatch("A filter property is not the mapped member.");
                segments.Add(ResolveMatchingField(type, segment.Name, installed, collection));
                if (installed is not MongoDB.Bson.Serialization.IBsonDocumentSerializer installedDocumentSerializer
                    || collection is not MongoDB.Bson.Serialization.IBsonDocumentSerializer collectionDocumentSerializer
                    || !installedDocumentSerializer.TryGetMemberSerializationInfo(segment.Name, out var installedInfo)
                    || !collectionDocumentSerializer.TryGetMemberSerializationInfo(segment.Name, out var collectionInfo))
                    throw MappingMismatch("A filter property is not serialized.");
                // The member serializers from both sides carry the walk into the nested type for
                // the next segment.
                installed = installedInfo.Serializer;
                collection = collectionInfo.Serializer;
                type = segment.PropertyType;
            }
            return string.Join('.', segments);
        }

        private static MongoDB.Bson.Serialization.IBsonSerializer<T> GetSerializer<T>(System.Type entityType) where T : BaseEntity
        {
            // Class maps are configured and T is registered before the registry is asked, so the
            // serializer reflects those maps.
            MongoClassMapConfigurator.ConfigureClassMappings();
            MongoClassMapConfigurator.RegisterClassMapping<T>();
            try
            {
                return MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry.GetSerializer<T>();
            }
            catch (MongoDB.Bson.BsonSerializationException)
            {
                // A registry failure while building the serializer is reported as a mapping
                // conflict under the entity's name.
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping, $"Entity '{entityType.Name}' has conflicting serialized element names.");
            }
        }

        private static MongoDB.Bson.Serialization.IBsonSerializer GetSerializer(System.Type entityType)
        {
            MongoClassMapConfigurator.ConfigureClassMappings();
            // Calls the parameterless generic RegisterClassMapping through reflection because the
            // type is only known at runtime. Type.EmptyTypes selects that overload.
            typeof(MongoClassMapConfigurator).GetMethod(nameof(MongoClassMapConfigurator.RegisterClassMapping), Type.EmptyTypes)!
                .MakeGenericMethod(entityType).Invoke(null, null);
            try
            {
                return MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry.GetSerializer(entityType);
            }
            catch (MongoDB.Bson.BsonSerializationException)
            {
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping, $"Entity '{entityType.Name}' has conflicting serialized element names.");
            }
        }

        private static IEnumerable<PropertyInfo[]> CollectFilterPaths<T>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> filter)
        {
            // Only member chains rooted at this lambda parameter become paths.
            var root = filter.Parameters[0];
            var paths = new List<PropertyInfo[]>();
            var stack = new Stack<System.Linq.Expressions.Expression>();
            stack.Push(filter.Body);

            while (stack.Count > 0)
            {
                var expr = stack.Pop();
                if (expr is System.Linq.Expressions.MemberExpression member)
                {
                    // A chain rooted at a captured variable, such as value.Id from a closure,
                    // gives null and is skipped, so it never becomes a field path.
                    var path = BuildMemberPath(member, root);
                    if (path != null)
                        paths.Add(path);
                    continue;
                }
                if (expr is System.Linq.Expressions.BinaryExpression binary)
                {
                    // The right operand is popped first, so paths are collected in reverse source
                    // order. The caller deduplicates them and treats them as a set when
                    // validating.
                    stack.Push(binary.Left);
                    stack.Push(binary.Right);
                    continue;
                }
                if (expr is System.Linq.Expressions.UnaryExpression unary)
                {
                    stack.Push(unary.Operand);
                    continue;
                }
                if (expr is System.Linq.Expressions.MethodCallExpression call)
                {
                    // Method arguments and the call target are both searched, so
                    // x.Name.StartsWith("a") yields the path for Name.
                    foreach (var arg in call.Arguments)
                        stack.Push(arg);
                    if (call.Object != null)
                        stack.Push(call.Object);
                    continue;
                }
                // Node kinds not handled above are not searched. Any field rendered from them is
                // missing from the expected paths, so ValidateRenderedFilterPaths rejects the
                // filter later.
                if (expr is System.Linq.Expressions.ConstantExpression)
                {
                    continue;
                }
            }

            return paths;
        }

        /// <summary>
        /// Walks from the outermost member inward. For x.A.B the loop adds B, then A, then sees the
        /// parameter and reverses the list to [A, B]. A field or a chain that does not end at the
        /// parameter gives null.
        /// </summary>
        private static PropertyInfo[] BuildMemberPath(
            System.Linq.Expressions.MemberExpression member,
            System.Linq.Expressions.ParameterExpression parameter)
        {
            var segments = new List<PropertyInfo>();
            for (var current = member; current != null; current = current.Expression as System.Linq.Expressions.MemberExpression)
            {
                if (current.Member is not PropertyInfo property)
                    return null;
                segments.Add(property);
                if (current.Expression == parameter)
                {
                    segments.Reverse();
                    return segments.ToArray();
                }
            }
            return null;
        }

        private static void ValidateSerializedMappings(System.Type entityType,
            MongoDB.Bson.Serialization.IBsonDocumentSerializer documentSerializer)
        {
            // Maps each element name to the CLR property name that claimed it. The same property
            // name hidden at two levels maps to one owner and passes.
            var owners = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in EnumerateProperties(entityType))
            {
                if (property.GetCustomAttribute<DbFieldIgnore>() != null) continue;
                var declared = property.GetCustomAttribute<DbFieldAttribute>();
                if (declared?.Ignore == true || !documentSerializer.TryGetMemberSerializationInfo(property.Name, out var info)
                    || string.IsNullOrEmpty(info.ElementName)) continue;
                // For each persisted property, the scanner's field name must equal the
                // serializer's element name before the property is allowed to own that name.
                var scannerName = Management.EntityAttributeScanner.MapPropertyNameToDbField(entityType, property.Name);
                if (!string.Equals(scannerName, info.ElementName, StringComparison.Ordinal))
                    throw MappingMismatch("The entity scanner and BSON serializer disagree on a field name.");
                if (owners.TryGetValue(info.ElementName, out var owner) && !string.Equals(owner, property.Name, StringComparison.Ordinal))
                    throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                        $"Serialized element '{info.ElementName}' is claimed by both '{owner}' and '{property.Name}' on '{entityType.Name}'.");
                owners[info.ElementName] = property.Name;
            }
        }

        internal static void ValidateRenderedFilterPaths(MongoDB.Bson.BsonDocument renderedFilter, System.Collections.Generic.IReadOnlyCollection<string> expectedPaths)
        {
            // Each rendered path is checked segment by segment before any set comparison.
            var rendered = ExtractRenderedFieldPaths(renderedFilter).ToList();
            foreach (var path in rendered) ValidateRenderedPathSegments(path);
            // Passes when every rendered path was resolved, using the set's ordinal comparer.
            // Resolved paths that do not appear in the rendered filter are allowed. For x => x.Age
            // > 3 && x.Name == "a", a rendering of {age: {$gt: 3}, name: "a"} gives {age, name},
            // which both resolved.
            if (rendered.ToHashSet(StringComparer.Ordinal).IsSubsetOf(expectedPaths)) return;
            // As a last resort, the one exact document shape matched below is accepted even though
            // its "_id" path was not resolved from the filter.
            if (IsCanonicalNeverMatchDocument(renderedFilter)) return;
            throw MappingMismatch("Typed filter rendered paths do not exactly match the resolved serialized member paths.");
        }

        private static void ValidateRenderedPathSegments(string path)
        {
            // A path like "a..b" produces an empty segment, and a path like "a.$b" produces an
            // operator segment; either one throws.
            foreach (var segment in path.Split('.'))
            {
                if (segment.Length == 0) throw MappingMismatch("A rendered filter path contains an empty segment.");
                if (segment.StartsWith('$')) throw MappingMismatch("A rendered filter path segment starts with '$'.");
            }
        }

        private static bool IsCanonicalNeverMatchDocument(MongoDB.Bson.BsonDocument renderedFilter)
        {
            // Requires exactly {_id: {$type: -1}}, with the -1 held as either a 32-bit or a 64-bit
            // integer, and nothing else at either level.
            return renderedFilter.ElementCount == 1
                && renderedFilter.TryGetValue("_id", out var idValue)
                && idValue is MongoDB.Bson.BsonDocument valueFilter
                && valueFilter.ElementCount == 1
                && valueFilter.TryGetValue("$type", out var typeValue)
                && (typeValue is MongoDB.Bson.BsonInt32 { Value: -1 } || typeValue is MongoDB.Bson.BsonInt64 { Value: -1 });
        }

        private static System.Collections.Generic.IEnumerable<string> ExtractRenderedFieldPaths(MongoDB.Bson.BsonDocument document)
        {
            foreach (var element in document.Elements)
            {
                // $and, $or and $nor holding arrays of documents are searched recursively. Any
                // other top-level operator, or a branch that is not a document, throws.
                if (element.Name.StartsWith('$'))
                {
                    if (element.Name is not ("$and" or "$or" or "$nor")
                        || element.Value is not MongoDB.Bson.BsonArray branches
                        || branches.Any(clause => !clause.IsBsonDocument))
                        throw MappingMismatch("The rendered filter has an unsupported document-level operator.");
                    foreach (var branch in branches)
                    {
                        foreach (var nestedPath in ExtractRenderedFieldPaths(branch.AsBsonDocument))
                        {
                            yield return nestedPath;
                        }
                    }
                    continue;
                }

                // Field-level operators inside values are not inspected, so {age: {$gt: 3}} yields
                // only "age", and {$or: [{a: 1}, {b: 2}]} yields "a" and "b".
                yield return element.Name;
            }
        }

        public static MongoDB.Bson.BsonDocument MapUpdateDocument<T>(
            Dictionary<string, object> update) where T : BaseEntity
        {
            // This public form resolves names through the installed serializer only, collects no
            // names, and lets conversion errors propagate unwrapped.
            return MapUpdateDocument(update, field => ResolveElementName(typeof(T), field));
        }

        /// <summary>
        /// Turns {"$set": {"Name": "x"}} into {$set: {name: "x"}} when Name serializes as "name".
        /// Each operand must be a non-empty Dictionary&lt;string, object&gt;.
        /// </summary>
        private static MongoDB.Bson.BsonDocument MapUpdateDocument(
            Dictionary<string, object> update,
            Func<string, string> resolve,
            List<string> names = null)
        {
            ArgumentNullException.ThrowIfNull(update);
            var document = new MongoDB.Bson.BsonDocument();
            foreach (var (operatorName, operand) in update)
            {
                // Bare field keys such as {"Name": "x"} would replace the whole document rather
                // than update it, so they are refused.
                if (!operatorName.StartsWith('$'))
                    throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName,
                        "An update document must contain update operators.");

                if (!AllowedUpdateOperators.Contains(operatorName))
                    throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                        $"Update operator '{operatorName}' is not allowed by the strict path.");

                if (operand is not Dictionary<string, object> fields || fields.Count == 0)
                    throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                        $"Operator '{operatorName}' must receive a field map.");

                var fieldDocument = new MongoDB.Bson.BsonDocument();
                foreach (var (field, value) in fields)
                {
                    var name = resolve(field);
                    names?.Add(name);
                    // Duplicates are detected only within one operator. Two CLR names that resolve
                    // to the same element under $set throw, but the same field under both $set and
                    // $inc is not checked here.
                    if (fieldDocument.Contains(name))
                        throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                            $"Multiple update fields resolve to '{name}'.");
                    MongoDB.Bson.BsonValue converted;
                    // A $rename value is a member name, not a literal. It is resolved to its
                    // element name and recorded like any other field, so the target must be a
                    // mapped member.
                    if (operatorName == "$rename")
                    {
                        if (value is not string targetPropertyName)
                            throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                                "Operator '$rename' target must be a mapped member name.");
                        var targetName = resolve(targetPropertyName);
                        names?.Add(targetName);
                        converted = new MongoDB.Bson.BsonString(targetName);
                    }
                    else
                    {
                        // Conversion errors are wrapped as InconsistentMapping only when the call
                        // comes through PrepareStrictUpdate.
                        converted = MongoDbCollectionImplementation.ConvertToBsonValue(value);
                    }
                    fieldDocument[name] = converted;
                }
                document[operatorName] = fieldDocument;
            }
            return document;
        }

        public static System.Collections.Generic.IReadOnlyList<string> ValidateShardKeyAndUniqueIndexPrefix(Type entityType)
        {
            return ValidateShardKeyAndUniqueIndexPrefix(entityType,
                field => ResolveElementName(entityType, field),
                expectedUniqueIndexFields: null);
        }

        /// <summary>
        /// Adds a further requirement: at least one unique index's mapped fields must equal
        /// expectedUniqueIndexFields exactly and in order.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> ValidateShardKeyAndUniqueIndexPrefix(
            Type entityType, System.Collections.Generic.IReadOnlyList<string> expectedUniqueIndexFields)
        {
            return ValidateShardKeyAndUniqueIndexPrefix(entityType,
                field => ResolveElementName(entityType, field), expectedUniqueIndexFields);
        }

        private static System.Collections.Generic.IReadOnlyList<string> ValidateShardKeyAndUniqueIndexPrefix(
            Type entityType, Func<string, string> resolve, System.Collections.Generic.IReadOnlyList<string> expectedUniqueIndexFields)
        {
            var shardKeyAttr = entityType.GetCustomAttribute<DbShardKeyAttribute>();
            // The shard key attribute must exist and pass its own IsValid check, and a
            // DbCollection attribute is required as well.
            if (shardKeyAttr == null || !shardKeyAttr.IsValid())
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName,
                    $"Entity '{entityType.Name}' has no valid DbShardKey configuration.");

            var collectionAttribute = entityType.GetCustomAttribute<DbCollectionAttribute>();
            if (collectionAttribute == null)
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName,
                    $"Entity '{entityType.Name}' has no DbCollection configuration.");

            DbShardKey scannerShardKey;
            System.Collections.Generic.List<DbIndexDefinition> indexes;
            try
            {
                // Sharding is enabled for the scan so that the scanner produces a shard key. Any
                // scanner exception is reported as invalid configuration.
                var scanOptions = new DbBootstrapOptions { EnableSharding = true };
                scannerShardKey = Management.EntityAttributeScanner.ScanEntityForShardKey(entityType, collectionAttribute, scanOptions);
                indexes = Management.EntityAttributeScanner.ScanEntityForIndexes(entityType, scanOptions);
            }
            catch (Exception)
            {
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.InconsistentMapping,
                    $"Entity '{entityType.Name}' scanner configuration is invalid.");
            }
            if (scannerShardKey == null)
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName,
                    $"Entity '{entityType.Name}' has no scanned shard key.");

            // "regionHash" passes through unchanged only when the region is both included and
            // hashed. Otherwise it is resolved as a member name and throws if no such member
            // exists. When the region is included, "region" becomes the Region property's element
            // name, and every other field is resolved as a member name.
            Func<string, string> mapField = field => field == "regionHash" && shardKeyAttr.IncludeRegion && shardKeyAttr.HashRegion
                ? "regionHash"
                : resolve(field == "region" && shardKeyAttr.IncludeRegion ? nameof(BaseEntity.Region) : field);

            var shardKeyFields = (shardKeyAttr.IncludeRegion
                    ? shardKeyAttr.GetShardKeyFieldsWithRegion()
                    : shardKeyAttr.Fields)
                .Select(mapField)
                .ToArray();

            var uniqueIndexes = entityType.GetCustomAttributes<DbIndexAttribute>()
                .Where(index => index.IsUnique)
                .ToArray();
            // At least one unique index is required, since the shard key must be embedded in a
            // unique index.
            if (uniqueIndexes.Length == 0)
                throw new MongoDbStrictMappingException(MongoDbStrictMappingFailure.UnresolvedName,
                    "A unique index embedding the shard key must be declared.");

            // The mapped shard key must equal the scanner's field names in the same order, with no
            // field repeated.
            if (!shardKeyFields.SequenceEqual(scannerShardKey.Fields.Select(field => field.FieldName), StringComparer.Ordinal)
                || shardKeyFields.Distinct(StringComparer.Ordinal).Count() != shardKeyFields.Length)
                throw MappingMismatch("The scanned shard key disagrees with its serialized fields.");

            foreach (var index in uniqueIndexes)
            {
                // Each declared unique index must match exactly one scanned index by name, unique
                // there, with the same ordered fields and no repeats. It must start with the shard
                // key fields. For a shard key [tenant, regionHash], [tenant, regionHash, email]
                // passes and [email, tenant] fails. On the prefix, no field may be text, and each
                // must match the shard key's hashed flag and direction.
                var serializedIndex = indexes.Where(candidate => candidate.Name == index.Name).ToArray();
                var indexFields = index.Fields.Select(mapField).ToArray();
                var isValid = serializedIndex.Length == 1
                              && serializedIndex[0].IsUnique
                              && indexFields.SequenceEqual(serializedIndex[0].Fields.Select(field => field.FieldName), StringComparer.Ordinal)
                              && indexFields.Distinct(StringComparer.Ordinal).Count() == indexFields.Length
                              && indexFields.Take(shardKeyFields.Length).SequenceEqual(shardKeyFields, StringComparer.Ordinal)
                              && !serializedIndex[0].Fields.Take(shardKeyFields.Length).Where((field, i) =>
                                    field.IsText || field.IsHashed != scannerShardKey.Fields[i].IsHashed
                                    || field.Direction != scannerShardKey.Fields[i].Direction).Any();
                if (!isValid)
                    throw MappingMismatch("The scanned unique index disagrees with its declared fields or shard-key prefix.");
            }

            if (expectedUniqueIndexFields != null
                && !uniqueIndexes.Any(index => index.Fields.Select(mapField).ToArray().SequenceEqual(expectedUniqueIndexFields, StringComparer.Ordinal)))
                throw MappingMismatch("No unique index matches the required complete ordered key.");
            // The shard key's element names, in key order.
            return shardKeyFields;
        }

        /// <summary>
        /// Searches from the most derived type upward and returns the first public instance
        /// property declared with exactly this name. The match is case-sensitive, and the result is
        /// null when no level declares the name.
        /// </summary>
        internal static PropertyInfo GetInstanceProperty(System.Type entityType, string memberName)
        {
            for (var current = entityType; current != null && current != typeof(object); current = current.BaseType)
            {
                var property = current.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property;
            }
            return null;
        }

    }
}
