/*
 * Checks, against a live Redis, that the chassis defaults wire up a message broker that carries
 * typed messages and a status map that reads assets from Redis. The test writes one asset into a
 * hash, starts the services, sends a Response through a queue of its own, and waits for the
 * message to come back. It then finds the written asset both by type and by external key. Every
 * key includes a per-run id, and the finally block cancels the services and deletes what the test
 * wrote.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Queries;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.WindowsServiceChassis;
using StackExchange.Redis;
using Xunit;

namespace Chassis.Tests
{
    /// <summary>The chassis defaults against a real Redis at 127.0.0.1:6379 (appsettings.json).</summary>
    public class ChassisTests
    {
        /// <summary>
        /// A concrete factory type for the test. It adds nothing to DependencyFactoryBase, so
        /// everything it resolves comes from the extension calls made on it.
        /// </summary>
        private sealed class TestFactory : DependencyFactoryBase<TestFactory>
        {
        }

        [Fact]
        public void DefaultsCarryTypedMessagesAndReadTheStatusMap()
        {
            // The "N" format gives 32 hex digits with no dashes. Building the queue, asset uid,
            // system uid and code from it keeps runs apart, so a field left behind by an earlier
            // run never matches these assertions.
            var run = Guid.NewGuid().ToString("N");
            var queue = "chassis.tests." + run;
            var assetUid = "test-asset-" + run;
            var externalId = Guid.NewGuid().ToString();
            using (var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
            using (var cancellation = new CancellationTokenSource())
            {
                var db = redis.GetDatabase();
                try
                {
                    // An asset as the central system keeps it: hash statusmap:assets:<AssetType>, field Uid, value JSON.
                    db.HashSet("statusmap:assets:Cctvcam", assetUid,
                        $"{{\"Uid\":\"{assetUid}\",\"ExternalId\":\"{externalId.ToUpperInvariant()}\",\"SystemUid\":\"sub-{run}\",\"Type\":\"Cctvcam\",\"Code\":\"CAM-{run}\"}}");

                    var di = new TestFactory();
                    // The token passed to StartServices is the one the finally block cancels. That
                    // cancellation is how the started services stop even when an assertion fails.
                    di.UseDependencyInjectionUnity().UseMicroserviceDefaults().Initialize().StartServices(cancellation.Token);

                    var broker = di.Resolve<IMessageBroker>();
                    // The handler runs on the broker's thread. The BlockingCollection lets the
                    // test thread wait up to 10 seconds for it, instead of polling.
                    var received = new BlockingCollection<MessageEventArgs>();
                    broker.MessageReceived += (sender, e) => received.Add(e);
                    broker.Subscribe(queue);
                    var response = new Response { Uid = run, Status = ResponseStatusType.Warning, Content = new Asset { ExternalId = externalId, Type = AssetType.Cctvcam } };
                    Assert.True(broker.Send(queue, response));

                    // The assertions need the content to come back as a Response holding an Asset,
                    // not as untyped data. So the message's type must survive the round trip
                    // through the queue.
                    Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(10)), "no message received");
                    var got = Assert.IsType<Response>(message.Message);
                    Assert.Equal(run, got.Uid);
                    Assert.Equal(ResponseStatusType.Warning, got.Status);
                    Assert.Equal(externalId, Assert.IsType<Asset>(got.Content).ExternalId);

                    var statusMap = di.Resolve<IStatusMap>();
                    Assert.Contains(statusMap.Asset.GetAll(AssetType.Cctvcam), a => a.Uid == assetUid && a.Code == "CAM-" + run);
                    // The hash was written with the external id in upper case and is looked up in
                    // lower case, so this match only succeeds if the status map ignores case in
                    // external ids.
                    var found = statusMap.Asset.Get(new AssetExternalKey(externalId.ToLowerInvariant(), "sub-" + run, AssetType.Cctvcam));
                    Assert.NotNull(found);
                    Assert.Equal(assetUid, found.Uid);
                }
                finally
                {
                    cancellation.Cancel();
                    // Only this run's field is removed from the shared hash, so other assets in
                    // statusmap:assets:Cctvcam are left alone. The queue key is this run's own and
                    // is deleted whole.
                    db.HashDelete("statusmap:assets:Cctvcam", assetUid);
                    db.KeyDelete(queue);
                }
            }
        }
    }
}
