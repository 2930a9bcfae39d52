// Stand-in for the message-broker clients of Braroro.Elvovia.TC.Libs (Kafka, MQTT, RabbitMQ) as
// the WCM service calls them. No Kafka broker can be had here: every client hands the work on to
// Redis pub/sub (StackExchange.Redis) at the configured server, a topic being a Redis channel.
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Messaging.Abstractions;
using Braroro.Elvovia.TC.Libs.Messaging.Models;
using StackExchange.Redis;

namespace Braroro.Elvovia.TC.Libs.Messaging.Models
{
    /// <summary>
    /// Kinds of broker; Kafka, the default member, is the one the WCM service writes when none is set.
    /// </summary>
    public enum MessageBrokerType
    {
        Kafka,
        Confluent,
        Azure,
        Mqtt,
        RabbitMq
    }

    /// <summary>
    /// Where and how a client connects.
    /// </summary>
    public class MessageBrokerConfiguration
    {
        public MessageBrokerType BrokerType { get; set; }
        /// <summary>
        /// host:port of the broker.
        /// </summary>
        public string Server { get; set; }
        public string ConsumerID { get; set; }
        public string ProducerID { get; set; }
        public string CredentialUserName { get; set; }
        public string CredentialPassword { get; set; }
        /// <summary>
        /// When set, the client logs on with CredentialUserName and CredentialPassword.
        /// </summary>
        public bool UseAuthentication { get; set; }
    }

    /// <summary>
    /// A connection or disconnection of the broker link.
    /// </summary>
    public class MessageBrokerConnectionArgs : EventArgs
    {
        public string Reason { get; set; }
    }

    /// <summary>
    /// A message received on a topic.
    /// </summary>
    public class MessageArgsWithTopic : EventArgs
    {
        public byte[] Message { get; set; }
        public string TopicName { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Abstractions
{
    /// <summary>
    /// A broker client that publishes to and subscribes on named topics.
    /// </summary>
    public interface IMessageClientWithTopic
    {
        event EventHandler<MessageBrokerConnectionArgs> Connected;
        event EventHandler<MessageBrokerConnectionArgs> Disconnected;
        event EventHandler<MessageArgsWithTopic> MessageReceived;

        void Connect();
        void Subscribe(IEnumerable<string> topics);
        void Unsubscribe();
        void Send(string topic, byte[] message);
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    /// <summary>
    /// The one implementation behind every client: Redis pub/sub.
    /// </summary>
    public abstract class BrokerClient : IMessageClientWithTopic
    {
        private readonly MessageBrokerConfiguration _config;
        private readonly List<RedisChannel> _channels = new List<RedisChannel>();
        private ConnectionMultiplexer _connection;

        public event EventHandler<MessageBrokerConnectionArgs> Connected;
        public event EventHandler<MessageBrokerConnectionArgs> Disconnected;
        public event EventHandler<MessageArgsWithTopic> MessageReceived;

        protected BrokerClient(MessageBrokerConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Connects to config.Server; throws when the broker cannot be reached.
        /// </summary>
        public void Connect()
        {
            ConfigurationOptions options = ConfigurationOptions.Parse(_config.Server);
            options.ClientName = _config.ConsumerID;
            if (_config.UseAuthentication)
            {
                options.User = _config.CredentialUserName;
                options.Password = _config.CredentialPassword;
            }
            _connection = ConnectionMultiplexer.Connect(options);
            _connection.ConnectionFailed += (sender, e) => Disconnected?.Invoke(this, new MessageBrokerConnectionArgs { Reason = e.FailureType.ToString() });
            _connection.ConnectionRestored += (sender, e) => Connected?.Invoke(this, new MessageBrokerConnectionArgs { Reason = "restored" });
            Connected?.Invoke(this, new MessageBrokerConnectionArgs { Reason = "connected" });
        }

        public void Subscribe(IEnumerable<string> topics)
        {
            ISubscriber subscriber = _connection.GetSubscriber();
            foreach (string topic in topics)
            {
                RedisChannel channel = new RedisChannel(topic, RedisChannel.PatternMode.Literal);
                subscriber.Subscribe(channel, (from, value) => MessageReceived?.Invoke(this, new MessageArgsWithTopic { Message = value, TopicName = from }));
                _channels.Add(channel);
            }
        }

        public void Unsubscribe()
        {
            ISubscriber subscriber = _connection?.GetSubscriber();
            foreach (RedisChannel channel in _channels)
                subscriber.Unsubscribe(channel);
            _channels.Clear();
        }

        public void Send(string topic, byte[] message)
        {
            _connection.GetSubscriber().Publish(new RedisChannel(topic, RedisChannel.PatternMode.Literal), message);
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Kafka
{
    /// <summary>
    /// Kafka client; here a Redis pub/sub client.
    /// </summary>
    public class KafkaClient : BrokerClient
    {
        public KafkaClient(MessageBrokerConfiguration config) : base(config)
        {
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Mqtt
{
    /// <summary>
    /// MQTT client; here a Redis pub/sub client.
    /// </summary>
    public class MqttClient : BrokerClient
    {
        public MqttClient(MessageBrokerConfiguration config) : base(config)
        {
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.RabbitMq
{
    /// <summary>
    /// RabbitMQ client; here a Redis pub/sub client.
    /// </summary>
    public class RabbitMqClient : BrokerClient
    {
        public RabbitMqClient(MessageBrokerConfiguration config) : base(config)
        {
        }
    }
}
