// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// the message broker over Redis lists.
namespace Braroro.Elvovia.TC.Libs.Messaging
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
    using global::StackExchange.Redis;
    using Newtonsoft.Json;

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string queue, object message)
        {
            this.Queue = queue;
            this.Message = message;
        }

        public string Queue { get; }

        public object Message { get; }
    }

    public interface IMessageBroker
    {
        /// <summary>Raised on the broker's loop for each message taken from a subscribed queue.</summary>
        event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>Appends the message to the queue; false when it could not be sent.</summary>
        bool Send(string queue, object message);

        /// <summary>Makes the broker's loop take messages from the queue.</summary>
        void Subscribe(string queue);
    }

    /// <summary>
    /// A queue is a Redis list of that name: Send does RPUSH, the loop started by StartServices takes
    /// messages with LPOP every 100 ms. A message is Newtonsoft JSON with TypeNameHandling.Auto, the
    /// root written as object, so "$type" carries the message's type and that of object-typed members.
    /// </summary>
    public sealed class RedisMessageBroker : IMessageBroker, IHostedService
    {
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
        };

        private readonly IConnectionMultiplexer redis;
        private readonly ConcurrentDictionary<string, bool> queues = new ConcurrentDictionary<string, bool>();
        private int started;

        public RedisMessageBroker(IConnectionMultiplexer redis) => this.redis = redis;

        public event EventHandler<MessageEventArgs> MessageReceived;

        public static string Serialize(object message) => JsonConvert.SerializeObject(message, typeof(object), SerializerSettings);

        public static object Deserialize(string json) => JsonConvert.DeserializeObject<object>(json, SerializerSettings);

        public bool Send(string queue, object message)
        {
            if (string.IsNullOrWhiteSpace(queue) || message == null)
            {
                return false;
            }

            try
            {
                this.redis.GetDatabase().ListRightPush(queue, Serialize(message));
                return true;
            }
            catch (Exception exception)
            {
                Logger.Warn($"message broker: send to {queue} failed", exception);
                return false;
            }
        }

        public void Subscribe(string queue)
        {
            if (!string.IsNullOrWhiteSpace(queue))
            {
                this.queues[queue] = true;
            }
        }

        public void Start(CancellationToken cancellationToken)
        {
            if (Interlocked.Exchange(ref this.started, 1) == 1)
            {
                return;
            }

            Task.Factory.StartNew(() => this.Receive(cancellationToken), TaskCreationOptions.LongRunning);
        }

        private void Receive(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (var queue in this.queues.Keys.ToList())
                {
                    while (!cancellationToken.IsCancellationRequested && this.TryReceive(queue))
                    {
                    }
                }

                cancellationToken.WaitHandle.WaitOne(100);
            }

            Interlocked.Exchange(ref this.started, 0);
        }

        private bool TryReceive(string queue)
        {
            RedisValue value;
            try
            {
                if (!this.redis.IsConnected || (value = this.redis.GetDatabase().ListLeftPop(queue)).IsNull)
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                Logger.Warn($"message broker: receive from {queue} failed", exception);
                return false;
            }

            try
            {
                this.MessageReceived?.Invoke(this, new MessageEventArgs(queue, Deserialize(value)));
            }
            catch (Exception exception)
            {
                Logger.Warn($"message broker: message from {queue} not handled", exception);
            }

            return true;
        }
    }

    public static class MessagingDependencyFactoryExtensions
    {
        /// <summary>Registers IMessageBroker (Redis lists) and its receiving loop as a hosted service.</summary>
        public static IDependencyFactory UseMessageBroker(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f => f
                .RegisterSingleton<IMessageBroker>(d => new RedisMessageBroker(d.Resolve<IConnectionMultiplexer>()))
                .RegisterSingleton(d => (IHostedService)d.Resolve<IMessageBroker>(), "MessageBroker"));
    }
}
