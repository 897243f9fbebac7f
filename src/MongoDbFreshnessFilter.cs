/*
 * Adds a $expr clause to a caller's filter document. The clause matches only documents whose named
 * top-level field is a BSON date or long and lies between MaxAge before the server clock ($$NOW)
 * and now, with both ends inclusive.
 */
using MongoDB.Bson;

namespace TorroZo.Restme.MongoDb;

internal static class MongoDbFreshnessFilter
{
    internal static void AppendStoreTimeFreshness(
        BsonDocument filter,
        MongoDbFreshnessPredicate freshness)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(freshness);
        var property = freshness.FreshnessProperty;
        // Rejects names that are blank, _id, dotted paths, names containing a null character, or
        // names that begin with $, because these would not refer to a plain serialized top-level
        // field.
        if (string.IsNullOrWhiteSpace(property) || property == "_id" ||
            property.Contains('.') || property.Contains('\0') ||
            property.StartsWith('$'))
            throw new ArgumentException(
                "The freshness marker must name a serialized top-level element.",
                nameof(freshness));
        if (freshness.MaxAge < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(freshness));
        var fieldReference = $"${property}";
        var now = new BsonDocument("$toLong", "$$NOW");
        // $toLong turns $$NOW into milliseconds since the epoch. MaxAge is truncated to whole
        // milliseconds, so 90 seconds becomes 90000 and 1.5 ms becomes 1.
        var cutoff = new BsonDocument("$subtract", new BsonArray { now,
            freshness.MaxAge.Ticks / TimeSpan.TicksPerMillisecond });
        // $convert yields null instead of an error for values that cannot convert. The $type check
        // below keeps only date and long fields.
        var safeField = new BsonDocument("$convert", new BsonDocument {
            { "input", fieldReference }, { "to", "long" },
            { "onError", BsonNull.Value }, { "onNull", BsonNull.Value } });
        filter.Add("$expr", new BsonDocument("$and", new BsonArray {
            new BsonDocument("$in", new BsonArray { new BsonDocument("$type",
                fieldReference), new BsonArray { "date", "long" } }),
            new BsonDocument("$gte", new BsonArray { safeField, cutoff }),
            new BsonDocument("$lte", new BsonArray { safeField, now })
        }));
    }
}
