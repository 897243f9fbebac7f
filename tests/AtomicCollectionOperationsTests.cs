/*
 * Checks that a connection dropping during a write is reported as an unknown outcome, not as
 * success or a plain failure. A DispatchProxy builds an IMongoCollection whose every member throws
 * MongoConnectionException. The operations wrapper must turn that into MongoDbWriteException with
 * OutcomeUnknown for both insert and replace.
 */
using System.Net;
using System.Reflection;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Connections;
using MongoDB.Driver.Core.Servers;

namespace TorroZo.Restme.MongoDb.Tests;

public class AtomicCollectionOperationsTests
{
    /// <summary>A collection whose every call fails with the connection dropped.</summary>
    public class DroppedConnectionCollection : DispatchProxy
    {
        /// <summary>
        /// Every proxied member throws, including property getters. The ConnectionId chain exists
        /// only to construct the exception.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            throw new MongoConnectionException(
                new ConnectionId(new ServerId(new ClusterId(), new DnsEndPoint("localhost", 27017))),
                "The connection dropped after the write was sent.");
    }

    [Fact]
    public async Task A_write_whose_connection_drops_is_reported_as_unknown()
    {
        var operations = new MongoDbAtomicCollectionOperations<Order>(
            DispatchProxy.Create<IMongoCollection<Order>, DroppedConnectionCollection>());
        var order = new Order { Id = "o1" };

        var insert = await Assert.ThrowsAsync<MongoDbWriteException>(() => operations.InsertOneAsync(order, default));
        var replace = await Assert.ThrowsAsync<MongoDbWriteException>(() => operations.ReplaceOneAsync(new(), order, default));

        Assert.Equal(MongoDbWriteFailure.OutcomeUnknown, insert.Failure);
        Assert.Equal(MongoDbWriteFailure.OutcomeUnknown, replace.Failure);
    }
}
