using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme.MongoDb;

public abstract record MongoDbBundleMember
{
   public abstract MongoDbBundleMemberRole Role { get; }
}

/// <summary>
/// A guard entry carries one record in a grouped write. Its role is always GuardFirstWrite.
/// </summary>
public sealed record MongoDbBundleGuardMember<TRecord>(TRecord Record)
    : MongoDbBundleMember
    where TRecord : BaseEntity
{
    public override MongoDbBundleMemberRole Role =>
        MongoDbBundleMemberRole.GuardFirstWrite;
}
