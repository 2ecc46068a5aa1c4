// Shows the service chassis: Unity plus the microservice defaults, a message sent to a Redis
// queue and received back through the broker, and the cameras read from the status map.
using System;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.WindowsServiceChassis;

internal sealed class ExampleFactory : DependencyFactoryBase<ExampleFactory>
{
}

internal static class Program
{
    private static int Main()
    {
        using (var cancellation = new CancellationTokenSource())
        {
            var di = new ExampleFactory();
            // The Unity container is chosen first, then the microservice defaults are added and
            // Initialize runs them. The services start on a token that is cancelled before exit.
            di.UseDependencyInjectionUnity().UseMicroserviceDefaults().Initialize().StartServices(cancellation.Token);

            var broker = di.Resolve<IMessageBroker>();
            var received = new ManualResetEventSlim();
            // The handler can run on another thread, so it reports through the received event
            // instead of returning anything.
            broker.MessageReceived += (sender, e) =>
            {
                // Only a Response carrying an Asset counts as the round trip; any other message is
                // ignored.
                if (e.Message is Response response && response.Content is Asset asset)
                {
                    Console.WriteLine($"received {response.GetType().Name} {response.Uid} status {response.Status}, content {asset.GetType().Name} {asset.Code}");
                    received.Set();
                }
            };

            var queue = "chassis.example." + UidGenerator.New;
            // Subscribing before Send lets this process receive the message it is about to send.
            broker.Subscribe(queue);
            var sent = broker.Send(queue, new Response { Uid = UidGenerator.New, Status = ResponseStatusType.Ok, Content = new Asset { Code = "CAM-01", Type = AssetType.Cctvcam } });
            Console.WriteLine($"sent to {queue}: {sent}");
            // Waits at most five seconds for the handler to set received.
            Console.WriteLine(received.Wait(TimeSpan.FromSeconds(5)) ? "round trip ok" : "nothing received");

            // The camera list comes from the status map, not from the message just sent.
            var cameras = di.Resolve<IStatusMap>().Asset.GetAll(AssetType.Cctvcam);
            Console.WriteLine($"{cameras.Count} Cctvcam asset(s) in the status map");
            foreach (var camera in cameras)
            {
                Console.WriteLine($"  {camera.Uid} {camera.Code} {camera.ExternalId} {camera.SystemUid}");
            }

            cancellation.Cancel();
            // Gives exit code 0 only when the round trip completed, otherwise 1.
            return received.IsSet ? 0 : 1;
        }
    }
}
