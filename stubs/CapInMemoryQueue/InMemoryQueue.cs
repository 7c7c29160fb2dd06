// Stand-in for a message broker (see README.md): an in-memory message queue used as CAP's
// transport, so that a message published in this process reaches this process's subscribers.
// Each consumer group has one queue; a message goes to every group subscribed to its name.
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Channels;

namespace CapInMemoryQueue
{
    public static class CapOptionsExtensions
    {
        /// <summary>
        /// Uses the in-memory message queue as CAP's transport.
        /// </summary>
        public static CapOptions UseInMemoryQueue(this CapOptions options)
        {
            options.RegisterExtension(new InMemoryQueueOptionsExtension());
            return options;
        }
    }

    internal class InMemoryQueueOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("InMemoryQueue"));
            services.AddSingleton<InMemoryQueue>();
            services.AddSingleton<ITransport, InMemoryTransport>();
            services.AddSingleton<IConsumerClientFactory, InMemoryConsumerClientFactory>();
        }
    }

    internal class InMemoryQueue
    {
        public static readonly BrokerAddress Address = new("InMemoryQueue", string.Empty);

        private readonly Dictionary<string, Channel<TransportMessage>> _groups = new();
        private readonly Dictionary<string, HashSet<string>> _topicGroups = new();

        public ChannelReader<TransportMessage> Subscribe(string group, IEnumerable<string> topics)
        {
            lock (_groups)
            {
                if (!_groups.TryGetValue(group, out var channel))
                {
                    _groups[group] = channel = Channel.CreateUnbounded<TransportMessage>();
                }
                foreach (var topic in topics)
                {
                    if (!_topicGroups.TryGetValue(topic, out var groups))
                    {
                        _topicGroups[topic] = groups = new HashSet<string>();
                    }
                    groups.Add(group);
                }
                return channel.Reader;
            }
        }

        public void Send(TransportMessage message)
        {
            lock (_groups)
            {
                if (!_topicGroups.TryGetValue(message.GetName(), out var groups)) return;
                foreach (var group in groups)
                {
                    var headers = new Dictionary<string, string>(message.Headers) { [Headers.Group] = group };
                    _groups[group].Writer.TryWrite(new TransportMessage(headers, message.Body));
                }
            }
        }
    }

    internal class InMemoryTransport : ITransport
    {
        private readonly InMemoryQueue _queue;

        public InMemoryTransport(InMemoryQueue queue)
        {
            _queue = queue;
        }

        public BrokerAddress BrokerAddress => InMemoryQueue.Address;

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            _queue.Send(message);
            return Task.FromResult(OperateResult.Success);
        }
    }

    internal class InMemoryConsumerClientFactory : IConsumerClientFactory
    {
        private readonly InMemoryQueue _queue;

        public InMemoryConsumerClientFactory(InMemoryQueue queue)
        {
            _queue = queue;
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
        {
            return Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(_queue, groupName));
        }
    }

    internal class InMemoryConsumerClient : IConsumerClient
    {
        private readonly InMemoryQueue _queue;
        private readonly string _groupName;
        private ChannelReader<TransportMessage> _reader;

        public InMemoryConsumerClient(InMemoryQueue queue, string groupName)
        {
            _queue = queue;
            _groupName = groupName;
            _reader = queue.Subscribe(groupName, Array.Empty<string>());
        }

        public BrokerAddress BrokerAddress => InMemoryQueue.Address;

        public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }

        public Action<LogMessageEventArgs> OnLogCallback { get; set; }

        public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames)
        {
            return Task.FromResult<ICollection<string>>(topicNames.ToList());
        }

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            _reader = _queue.Subscribe(_groupName, topics);
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            while (true)
            {
                var message = await _reader.ReadAsync(cancellationToken);
                await OnMessageCallback(message, null);
            }
        }

        public Task CommitAsync(object sender)
        {
            return Task.CompletedTask;
        }

        public Task RejectAsync(object sender)
        {
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
