/*
 * Integration tests that start a real MQTTnet broker on a free loopback port and a listener
 * subscribed to spBv1.0/#, then build an MqttConnection from a temporary XML configuration parsed
 * by SimulationHelper. The listener decodes every message it receives as a Sparkplug Payload and
 * queues it with its topic. Tests either drain that queue topic by topic with WaitFor or take a
 * snapshot of it after a pause with TopicsWithin. xUnit runs InitializeAsync before each test and
 * DisposeAsync after it, so each test gets its own broker, listener and connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using MQTTspBLibrary.Com.Cirruslink.Sparkplug.Protobuf;
using MQTTspBSimulator.Classes;
using MQTTspBSimulator.Classes.XmlParser;
using ProtoBuf;
using Xunit;

namespace MQTTspBSimulator.Tests
{
    /// <summary>
    /// An in-process broker on 127.0.0.1 and a listener on spBv1.0/#, with MqttConnection driven as
    /// ConnectionInfo.CreateClientConnection joins it.
    /// </summary>
    public class MqttConnectionTests : IAsyncLifetime
    {
        // D2 has no variables and comes first, so a DBIRTH for it would arrive before D1's; D3 is a
        // second device with a variable.
        private const string CONFIGURATION = @"<MQTTspBSimulator>
  <ConnectionParameters><BrokerUrl>127.0.0.1</BrokerUrl><BrokerPort>{0}</BrokerPort><UserName></UserName><Password></Password></ConnectionParameters>
  <PayloadSettings><GroupID Name=""G""><NodeIDs><NodeID Name=""N""><DeviceIDs>
    <DeviceID Name=""D2"" />
    <DeviceID Name=""D1""><Variables>
      <Variable Name=""Fixed"" Type=""string"" VariationFlag=""false"" InitialValue=""City"" />
      <Variable Name=""Power"" Type=""double"" VariationFlag=""true"" Min=""200"" Max=""500"" InitialValue=""250.5"" />
      <Variable Name=""Port"" Type=""integer"" VariationFlag=""true"" Min=""10"" Max=""35"" InitialValue=""20"" />
      <Variable Name=""State"" Type=""boolean"" VariationFlag=""true"" InitialValue=""true"" />
    </Variables></DeviceID>
    <DeviceID Name=""D3""><Variables><Variable Name=""Level"" Type=""integer"" VariationFlag=""false"" InitialValue=""1"" /></Variables></DeviceID>
  </DeviceIDs></NodeID></NodeIDs></GroupID></PayloadSettings>
</MQTTspBSimulator>";

        private readonly int port = FreePort();
        private MqttServer broker;
        private IMqttClient listener;
        /// <summary>
        /// The broker's client thread fills this queue while the test thread drains it, which is
        /// why it is a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<(string Topic, Payload Payload)> received = new ConcurrentQueue<(string, Payload)>();
        private readonly List<string> logs = new List<string>();
        /// <summary>
        /// Set only by the OnConnected handler, so the failed-connect test can check that it stays
        /// false.
        /// </summary>
        private bool connected;
        private MqttConnection connection;

        public async Task InitializeAsync()
        {
            broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
                .WithDefaultEndpointPort(port)
                .Build());
            await broker.StartAsync();

            listener = new MqttClientFactory().CreateMqttClient();
            listener.ApplicationMessageReceivedAsync += e =>
            {
                received.Enqueue((e.ApplicationMessage.Topic, Serializer.Deserialize<Payload>(e.ApplicationMessage.Payload)));
                return Task.CompletedTask;
            };
            await listener.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
            // The subscription is in place before any test calls Connect, so no birth message
            // published during Connect is missed.
            await listener.SubscribeAsync("spBv1.0/#");
        }

        public async Task DisposeAsync()
        {
            // This is null when a test never reached Connect.
            connection?.Disconnect();
            listener.Dispose();
            await broker.StopAsync();
            broker.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, which is read back and then
        /// released. Calling it a second time gives a port with nothing listening on it.
        /// </summary>
        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int free = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return free;
        }

        private MqttConnection Connect(int brokerPort)
        {
            // The GUID in the file name keeps concurrently running instances from sharing a file.
            // The configuration is read before the file is deleted.
            string file = Path.Combine(Path.GetTempPath(), $"MQTTspBSimulator_{Guid.NewGuid()}.config.xml");
            File.WriteAllText(file, string.Format(CONFIGURATION, brokerPort));
            SimulatorConfigFile config = new SimulationHelper(new Random(1), file).SimulatorConfig;
            File.Delete(file);

            // The fixed "MQTTspB_ClientSimulator_" prefix is how the dropped-link test picks out
            // this client among the broker's sessions. Node index 0 is "N", the only node in the
            // configuration.
            connection = new MqttConnection(config.GetBrokerUrl(), config.GetBrokerPort(), $"MQTTspB_ClientSimulator_{Guid.NewGuid()}",
                                            config.GetUserName(), config.GetPassword(), config.GetGroupID(), config.GetNodeAtIndex(0), 0);
            connection.OnLogMessage += message => logs.Add(message);
            connection.OnConnected += e => connected = true;
            // Both handlers are attached before Connect, and tests assert on connected and logs
            // right after this call.
            connection.Connect();
            return connection;
        }

        /// <summary>
        /// Messages on other topics are dequeued and discarded, so calls must follow arrival order:
        /// waiting for D1's DBIRTH also consumes the NBIRTH ahead of it. Each discarded message is
        /// also checked not to be for D2, which has no variables. The queue is polled every 20 ms
        /// until the timeout.
        /// </summary>
        private Payload WaitFor(string topic, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (received.TryDequeue(out var message))
                {
                    if (message.Topic == topic)
                        return message.Payload;
                    Assert.DoesNotContain("/D2", message.Topic);
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            throw new TimeoutException($"No message on {topic}");
        }

        /// <summary>
        /// Sleeps for the whole window and copies the topics without dequeuing them, so messages
        /// still left from earlier waits are included.
        /// </summary>
        private List<string> TopicsWithin(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            return received.Select(message => message.Topic).ToList();
        }

        /// <summary>
        /// ToDictionary throws on duplicate metric names, so this also checks that names in a
        /// payload are unique.
        /// </summary>
        private static Dictionary<string, Metric> Metrics(Payload payload) => payload.Metric.ToDictionary(m => m.Name);

        [Fact]
        public void ConnectPublishesNodeBirthThenBirthsOfDevicesWithVariables()
        {
            Connect(port);

            Assert.True(connected);
            Payload nbirth = WaitFor("spBv1.0/G/NBIRTH/N");
            // The first NBIRTH is expected to carry sequence number 0.
            Assert.Equal(0UL, nbirth.Seq);
            Assert.Contains("Node Control/Rebirth", Metrics(nbirth).Keys);
            var dbirth = Metrics(WaitFor("spBv1.0/G/DBIRTH/N/D1"));
            Assert.Equal(new[] { "Fixed", "Power", "Port", "State" }, dbirth.Keys);
            Assert.Equal("City", dbirth["Fixed"].StringValue);
            Assert.Equal(250.5, dbirth["Power"].DoubleValue);
            Assert.Equal((3u, 20u), (dbirth["Port"].Datatype, dbirth["Port"].IntValue.Value));
            Assert.True(dbirth["State"].BooleanValue);
        }

        [Fact]
        public void DataCarriesOnlyVaryingVariablesWithinRange()
        {
            Connect(port);
            WaitFor("spBv1.0/G/DBIRTH/N/D1");
            // A fixed seed keeps the generated values repeatable. Fixed is absent from DDATA
            // because its VariationFlag is false.
            var random = new Random(3);

            for (int i = 0; i < 10; i++)
            {
                Assert.True(connection.PublishDataPayload(random).IsValid);
                var ddata = Metrics(WaitFor("spBv1.0/G/DDATA/N/D1"));
                Assert.Equal(new[] { "Power", "Port", "State" }, ddata.Keys);
                Assert.InRange(ddata["Power"].DoubleValue.Value, 200, 500);
                Assert.InRange((int)ddata["Port"].IntValue.Value, 10, 35);
                Assert.NotNull(ddata["State"].BooleanValue);
            }
        }

        [Theory]
        [InlineData("spBv1.0/G/NCMD/N", "Node Control/Rebirth")]
        [InlineData("spBv1.0/G/DCMD/N/D1", "Device Control/Rebirth")]
        public async Task RebirthCommandBringsBirthsAgain(string topic, string metric)
        {
            Connect(port);
            WaitFor("spBv1.0/G/DBIRTH/N/D1");
            var command = new Payload();
            command.Metric.Add(new Metric() { Name = metric, Datatype = 11, BooleanValue = true });
            var stream = new MemoryStream();
            Serializer.Serialize(stream, command);

            // Because the listener is subscribed to spBv1.0/#, it also receives its own command.
            // WaitFor discards that echo.
            await listener.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(stream.ToArray()).Build());

            // After the rebirth command, NBIRTH is expected to start again at sequence number 0.
            Assert.Equal(0UL, WaitFor("spBv1.0/G/NBIRTH/N", 3000).Seq);
            WaitFor("spBv1.0/G/DBIRTH/N/D1", 1000);
        }

        [Fact]
        public void DeathsThenDisconnect()
        {
            Connect(port);
            WaitFor("spBv1.0/G/DBIRTH/N/D1");

            // WaitFor stopped at D1's DBIRTH, so D3's DBIRTH may still be queued. The filter below
            // keeps only the DEATH topics.
            Assert.True(connection.PublishDeathPayloads().IsValid);
            connection.Disconnect();

            Assert.False(connection.IsConnected());
            // The expected order is both device deaths in configuration order, then the node
            // death, with none for D2.
            Assert.Equal(new[] { "spBv1.0/G/DDEATH/N/D1", "spBv1.0/G/DDEATH/N/D3", "spBv1.0/G/NDEATH/N" },
                         TopicsWithin(500).Where(topic => topic.Contains("DEATH")));
        }

        [Fact]
        public async Task DroppedLinkIsResyncedWithOneSetOfBirths()
        {
            Connect(port);
            // Waiting for D3's DBIRTH, the last birth, consumes every message from the first
            // connect. The snapshot below then holds only what follows the drop.
            WaitFor("spBv1.0/G/DBIRTH/N/D3");

            // Only the simulator's session is closed by the broker. The listener stays connected
            // and keeps recording.
            foreach (var client in await broker.GetClientsAsync())
                if (client.Id.StartsWith("MQTTspB_ClientSimulator_"))
                    await client.DisconnectAsync(new MqttServerClientDisconnectOptions());

            var topics = TopicsWithin(3500);
            // Exactly one NBIRTH and one DBIRTH for D1 must appear within 3.5 seconds of the drop.
            Assert.Single(topics, topic => topic == "spBv1.0/G/NBIRTH/N");
            Assert.Single(topics, topic => topic == "spBv1.0/G/DBIRTH/N/D1");
            Assert.True(connection.IsConnected());
        }

        [Fact]
        public void ConnectWithoutBrokerReportsAnError()
        {
            // A freshly freed port has no broker behind it, so the connection attempt fails.
            Connect(FreePort());

            Assert.NotEmpty(logs);
            Assert.False(connected);
            Assert.False(connection.IsConnected());
        }
    }
}
