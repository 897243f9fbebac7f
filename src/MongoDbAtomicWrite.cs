/*
 * Builds and interprets conditional MongoDB writes for entities carrying a long version property.
 * PrepareCompareExchange checks the version selector against the serializer and produces a filter
 * on identity plus expected version, with the replacement's version advanced by one.
 * MapReplaceResult then reads the replace result as Updated or Conflict, or throws an
 * unknown-outcome exception. MapUpdateResult grades an update result by how much the server
 * confirmed, and the remaining helpers classify driver exceptions and build a version selector
 * from a property name.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

static class MongoDbAtomicWrite
{
    internal static
        (BsonDocument Filter, BsonDocument Replacement) PrepareCompareExchange<T>(
            T replacement,
            Expression<Func<T, long>> version,
            long expectedVersion,
            Expression<Func<T, bool>>? condition,
            IBsonSerializer<T> serializer)
        where T : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(replacement);
        ArgumentNullException.ThrowIfNull(version);
        if (replacement.Id.IsNullOrEmpty())
        {
            throw new ArgumentException(
                "A persisted document identity is required.",
                nameof(replacement));
        }
        // expectedVersion + 1 becomes the stored version, so long.MaxValue is rejected to keep
        // that sum from overflowing; negative versions are rejected too.
        if (expectedVersion is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedVersion));
        }
        // Only a plain x => x.Prop access on the lambda's own parameter passes. Nested paths such
        // as x.A.B, casts that wrap the body in a conversion, and properties without a public
        // setter are refused.
        if (version.Body is not MemberExpression
            {
                Member: PropertyInfo { SetMethod.IsPublic: true } property
            } member ||
            !ReferenceEquals(member.Expression, version.Parameters[0]))
        {
            throw new ArgumentException(
                "Select a direct writable long property.",
                nameof(version));
        }
        // The serializer maps the property to its stored element name, which must be a top-level
        // field other than _id and must not start with $.
        if (serializer is not IBsonDocumentSerializer documentSerializer ||
            !documentSerializer.TryGetMemberSerializationInfo(
                property.Name, out var info) ||
            info.ElementName is "_id" ||
            info.ElementName.Contains('.') ||
            info.ElementName.StartsWith('$'))
        {
            throw new ArgumentException(
                "The version must be a serialized top-level long property.",
                nameof(version));
        }

        // Rendering with the same serializer lets the checks below see the field names and BSON
        // types the collection will store.
        var rendered = replacement.ToBsonDocument(serializer);
        if (!rendered.TryGetValue(info.ElementName, out var stored) ||
            !stored.IsInt64)
        {
            throw new ArgumentException(
                "The version must serialize as an Int64 field.",
                nameof(version));
        }
        if (!rendered.TryGetValue("_id", out var identity) || identity.IsBsonNull)
        {
            throw new ArgumentException(
                "The document must serialize an identity.",
                nameof(replacement));
        }

        // Example: with expectedVersion 4 the replacement stores version 5 and the filter is
        // {$and: [{_id: id}, {<version>: 4}]}, so the replace lands only if the stored version is
        // still 4.
        rendered[info.ElementName] = expectedVersion + 1;
        BsonArray predicates =
        [
            new BsonDocument("_id", identity),
            new BsonDocument(info.ElementName, expectedVersion)
        ];
        // The optional condition is rendered with the same serializer and ANDed in, so a document
        // failing it shows up as zero matches, like a version mismatch.
        if (condition is not null)
        {
            predicates.Add(new ExpressionFilterDefinition<T>(condition)
                .Render(new RenderArgs<T>(serializer,
                    BsonSerializer.SerializerRegistry)));
        }

        return (new BsonDocument("$and", predicates), rendered);
    }

    internal static MongoDbCasResult<T> MapReplaceResult<T>(
        ReplaceOneResult result,
        T replacement,
        long expectedVersion)
        where T : BaseEntity
    {
        // IsAcknowledged is tested first so counts are read only for acknowledged results. Any
        // other count pair, such as one match with no modification, throws as unknown.
        return result.IsAcknowledged switch
        {
            false => throw new MongoDbWriteException(
                MongoDbWriteFailure.OutcomeUnknown),
            true when result.MatchedCount == 0 => new(
                MongoDbCasResultStatus.Conflict,
                default, null, null, "Conditional write did not match."),
            true when result.MatchedCount == 1 && result.ModifiedCount == 1 => new(
                MongoDbCasResultStatus.Updated, replacement,
                expectedVersion, expectedVersion + 1, null),
            _ => throw new MongoDbWriteException(
                MongoDbWriteFailure.OutcomeUnknown)
        };
    }

    internal static bool MatchesExpectedSnapshot(
        BsonDocument? observed,
        BsonDocument expectedSnapshot)
    {
        // Matching is by element name, so field order is ignored; a null observation never
        // matches.
        return observed is not null &&
            observed.ElementCount == expectedSnapshot.ElementCount &&
            expectedSnapshot.Elements.All(element =>
                observed.TryGetValue(element.Name, out var value) &&
                value.Equals(element.Value));
    }

    internal static bool IsDuplicate(MongoWriteException exception) =>
        exception.WriteError?.Category is ServerErrorCategory.DuplicateKey &&
        exception.WriteConcernError is null;

    /// <summary>
    /// A write may already have completed when these occur, so UpdateOneAsync reports them as
    /// OutcomeUnknown.
    /// </summary>
    internal static bool IsUncertainPostDispatchFailure(Exception exception) =>
        exception is OperationCanceledException or TimeoutException
            or MongoException;

    internal static MongoDbWriteResult MapUpdateResult(UpdateResult result)
    {
        // Each step drops to Ambiguous when a count cannot be read, including through
        // InvalidOperationException below. For example, matched 1 and modified 0 gives
        // MatchedUnchanged, matched 1 and modified 1 gives Confirmed, and matched 2 gives
        // Ambiguous.
        if (!result.IsAcknowledged)
        {
            return new(
                MongoDbWriteOutcome.Ambiguous,
                Acknowledged: false,
                MatchedCount: null,
                PayloadModifiedCount: null);
        }

        long matched;
        try { matched = result.MatchedCount; }
        catch (InvalidOperationException)
        {
            return new(
                MongoDbWriteOutcome.Ambiguous,
                Acknowledged: true,
                MatchedCount: null,
                PayloadModifiedCount: null);
        }

        if (matched is 0)
        {
            return new(
                MongoDbWriteOutcome.ZeroMatch,
                Acknowledged: true,
                MatchedCount: 0,
                PayloadModifiedCount: null);
        }
        // A match count other than 1, or a modified count the server did not supply, leaves the
        // result Ambiguous with the match count kept.
        if (matched is not 1 || !result.IsModifiedCountAvailable)
        {
            return new(
                MongoDbWriteOutcome.Ambiguous,
                Acknowledged: true,
                MatchedCount: matched,
                PayloadModifiedCount: null);
        }

        long modified;
        try { modified = result.ModifiedCount; }
        catch (InvalidOperationException)
        {
            return new(
                MongoDbWriteOutcome.Ambiguous,
                Acknowledged: true,
                MatchedCount: matched,
                PayloadModifiedCount: null);
        }

        return modified switch
        {
            0 => new(
                MongoDbWriteOutcome.MatchedUnchanged,
                Acknowledged: true,
                MatchedCount: matched,
                PayloadModifiedCount: 0),
            1 => new(
                MongoDbWriteOutcome.Confirmed,
                Acknowledged: true,
                MatchedCount: matched,
                PayloadModifiedCount: modified),
            _ => new(
                MongoDbWriteOutcome.Ambiguous,
                Acknowledged: true,
                MatchedCount: matched,
                PayloadModifiedCount: modified)
        };
    }

    internal static
        Expression<Func<T, long>> VersionPropertyExpression<T>(string propertyName)
        where T : BaseEntity
    {
        // Builds x => x.Property, the shape PrepareCompareExchange accepts. A missing, non-long or
        // non-public-setter property is rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        var property = typeof(T).GetProperty(
            propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property is null ||
            property.PropertyType != typeof(long) ||
            property.GetSetMethod()?.IsPublic is not true)
        {
            throw new ArgumentException(
                "Select a direct writable long property.",
                nameof(propertyName));
        }

        var document = Expression.Parameter(typeof(T), "x");
        return Expression.Lambda<Func<T, long>>(
            Expression.Property(document, property), document);
    }
}
