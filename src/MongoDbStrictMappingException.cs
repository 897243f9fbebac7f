/*
 * Carries a MongoDbStrictMappingFailure value alongside the message so callers can branch on the
 * failure kind.
 */
using System;

namespace TorroZo.Restme.MongoDb;

public sealed class MongoDbStrictMappingException : Exception
{
    public MongoDbStrictMappingFailure Failure { get; }

    public MongoDbStrictMappingException(MongoDbStrictMappingFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }
}
