// Replacement for MQTTspBLibrary's TMQTTspBClient and TopicAndPayload (the maker's library is not
// served): a Sparkplug B edge-node client on MQTTnet 5, with payloads encoded by protobuf-net.
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using MQTTnet;
using MQTTspBLibrary.Com.Cirruslink.Sparkplug.Protobuf;
using ProtoBuf;
using T.Library;

namespace MQTTspBLibrary
{
    public class TopicAndPayload
    {
        public string Topic { get; set; }
        public Payload Payload { get; set; }

        public TopicAndPayload(string topic, Payload payload)
        {
            Topic = topic;
            Payload = payload;
        }
    }

    public class TMQTTspBClient
    {
        public delegate void ConnectedHandler(MqttClientConnectedEventArgs e);
        public delegate void DisconnectedHandler(MqttClientDisconnectedEventArgs e);
        public delegate void MessageReceivedHandler(MqttApplicationMessageReceivedEventArgs e);

        public event ConnectedHandler OnConnected;
        public event DisconnectedHandler OnDisconnected;
        public event MessageReceivedHandler OnMessageReceived;

        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private MqttClientOptions options;
        private readonly object publishLock = new object();
        private ulong seq;

        public bool IsConnected => client.IsConnected;

        public TMQTTspBClient()
        {
            client.ConnectedAsync += e => { OnConnected?.Invoke(e); return Task.CompletedTask; };
            client.DisconnectedAsync += e => { OnDisconnected?.Invoke(e); return Task.CompletedTask; };
            client.ApplicationMessageReceivedAsync += e => { OnMessageReceived?.Invoke(e); return Task.CompletedTask; };
        }

        /// <summary>
        /// Builds the client options; the broker publishes the node's NDEATH as the will when the
        /// link drops.
        /// </summary>
        public void PrepareConnect(string brokerUrl, int brokerPort, string clientId, string userName, string password, string groupId, string nodeId)
        {
            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(brokerUrl, brokerPort)
                .WithClientId(clientId)
                .WithWillTopic($"spBv1.0/{groupId}/NDEATH/{nodeId}")
                .WithWillPayload(Serialize(new Payload() { Timestamp = Now() }));
            if (!string.IsNullOrEmpty(userName))
                builder.WithCredentials(userName, password);
            options = builder.Build();
        }

        public TValidationResult Connect() => Run(() => client.ConnectAsync(options));

        public TValidationResult Disconnect() => Run(() => client.DisconnectAsync());

        public TValidationResult SubscribeToTopic(string topic) => Run(() => client.SubscribeAsync(topic));

        public TValidationResult PublishNBIRTHPayload(TopicAndPayload topicAndPayload)
        {
            lock (publishLock)
            {
                seq = 0;
                return Publish(topicAndPayload);
            }
        }

        public TValidationResult PublishDBIRTHPayload(TopicAndPayload topicAndPayload) => Publish(topicAndPayload);

        public TValidationResult PublishDDATAPayload(TopicAndPayload topicAndPayload) => Publish(topicAndPayload);

        public TValidationResult PublishDDEATHPayload(TopicAndPayload topicAndPayload) => Publish(topicAndPayload);

        public TValidationResult PublishNDEATHPayload(TopicAndPayload topicAndPayload) => Publish(topicAndPayload);

        /// <summary>
        /// A datatype of 0 is taken from the type; the value goes into the field its datatype
        /// calls for, and a null value is sent as is_null.
        /// </summary>
        public static Metric CreateMetric(string topic, string name, uint datatype, object value, Type type = null)
        {
            if (datatype == 0)
                datatype = type == typeof(int) ? 3u : type == typeof(double) ? 10u : type == typeof(bool) ? 11u : 12u;

            var metric = new Metric() { Name = name, Datatype = datatype, Timestamp = Now() };
            if (value == null)
            {
                metric.IsNull = true;
                return metric;
            }

            var culture = CultureInfo.InvariantCulture;
            switch (datatype)
            {
                case 1: case 2: case 3: metric.IntValue = unchecked((uint)Convert.ToInt32(value, culture)); break;
                case 5: case 6: case 7: metric.IntValue = Convert.ToUInt32(value, culture); break;
                case 4: case 13: metric.LongValue = unchecked((ulong)Convert.ToInt64(value, culture)); break;
                case 8: metric.LongValue = Convert.ToUInt64(value, culture); break;
                case 9: metric.FloatValue = Convert.ToSingle(value, culture); break;
                case 10: metric.DoubleValue = Convert.ToDouble(value, culture); break;
                case 11: metric.BooleanValue = Convert.ToBoolean(value, culture); break;
                default: metric.StringValue = Convert.ToString(value, culture); break;
            }
            return metric;
        }

        /// <summary>
        /// The decoded Sparkplug B payload, or null when the bytes are not one.
        /// </summary>
        public static Payload GetPayloadFromArraySegment(ReadOnlySequence<byte> payload)
        {
            try
            {
                return Serializer.Deserialize<Payload>(payload);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stamps the payload's timestamp and sequence number (modulo 256) and publishes it.
        /// </summary>
        private TValidationResult Publish(TopicAndPayload topicAndPayload)
        {
            if (!client.IsConnected)
                return new TValidationResult(false, $"Failed to Publish {topicAndPayload.Topic} - not connected");

            lock (publishLock)
            {
                topicAndPayload.Payload.Timestamp = Now();
                topicAndPayload.Payload.Seq = seq;
                seq = (seq + 1) % 256;

                var message = new MqttApplicationMessageBuilder()
                    .WithTopic(topicAndPayload.Topic)
                    .WithPayload(Serialize(topicAndPayload.Payload))
                    .Build();
                return Run(() => client.PublishAsync(message));
            }
        }

        /// <summary>
        /// Runs the call on the thread pool and waits for it, so no caller's synchronisation context
        /// is captured and a call from a UI thread cannot deadlock.
        /// </summary>
        private static TValidationResult Run(Func<Task> call)
        {
            try
            {
                Task.Run(call).GetAwaiter().GetResult();
                return TValidationResult.ValidResult;
            }
            catch (Exception exception)
            {
                return new TValidationResult(false, exception.GetBaseException().Message);
            }
        }

        internal static byte[] Serialize(Payload payload)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, payload);
                return stream.ToArray();
            }
        }

        private static ulong Now() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
