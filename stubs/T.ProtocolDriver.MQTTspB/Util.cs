// Replacement for the maker's T.ProtocolDriver.MQTTspB (not served): a Sparkplug B host-side
// browser on MQTTnet 5 that keeps the groups, nodes, devices and metrics seen on the broker for the
// main window's tree grid.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTspBLibrary;
using MQTTspBLibrary.Com.Cirruslink.Sparkplug.Protobuf;

namespace T.ProtocolDriver.MQTTspB
{
    public static class Util
    {
        /// <summary>
        /// Called with "group/node" or "group/node/device" and "added" (first birth) or "deleted"
        /// (death).
        /// </summary>
        public static Action<string, string> ChildrenElementChangedCallback { get; set; }

        /// <summary>
        /// When false, browsing a node that has sent no birth asks it for a rebirth.
        /// </summary>
        public static bool ShouldNotRequestRebirthOnGetChildrenElements { get; set; }

        /// <summary>
        /// Reads the channel line, then the node line by position: server; port; client id; user
        /// name; password; protocol; projects folder; SSL/TLS; allow certificates with errors; root
        /// CA; quality of service; keep alive seconds. Only the plain TCP fields are used.
        /// </summary>
        public static object PrepareConnect(string config) => new Browser(config);

        public static string Connect(object obj) => ((Browser)obj).Connect();

        public static bool IsConnected(object obj) => ((Browser)obj).Client.IsConnected;

        public static void Disconnect(object obj) => ((Browser)obj).Disconnect();

        /// <summary>
        /// "" lists the groups, "G" its nodes, "G/N" its devices and metrics, "G/N/D" the device's
        /// metrics. The three flags have no meaning in this replacement.
        /// </summary>
        public static DataTable GetChildrenElements(object obj, string path, bool flag1, bool flag2, bool flag3, out string errors)
        {
            return ((Browser)obj).GetChildrenElements(path, out errors);
        }
    }

    internal class Browser
    {
        private static readonly string[] DATATYPE_NAMES = { "Unknown", "Int8", "Int16", "Int32", "Int64", "UInt8", "UInt16", "UInt32", "UInt64",
                                                            "Float", "Double", "Boolean", "String", "DateTime", "Text", "UUID" };

        /// <summary>
        /// A group, node or device: its children by name and its last metrics by name.
        /// </summary>
        private class Element
        {
            public SortedDictionary<string, Element> Children = new SortedDictionary<string, Element>();
            public Dictionary<string, Metric> Metrics = new Dictionary<string, Metric>();
        }

        public IMqttClient Client { get; } = new MqttClientFactory().CreateMqttClient();
        private readonly MqttClientOptions options;
        private readonly MqttQualityOfServiceLevel qualityOfService;
        private readonly Element root = new Element();
        private readonly HashSet<string> rebirthRequested = new HashSet<string>();

        public Browser(string config)
        {
            string[] lines = config.Split('\n');
            string[] fields = lines[lines.Length > 1 ? 1 : 0].Split(';');
            string Field(int index) => index < fields.Length ? fields[index].Trim() : "";

            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(Field(0), int.TryParse(Field(1), out int port) ? port : 1883)
                .WithClientId(Field(2))
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(int.TryParse(Field(11), out int keepAlive) ? keepAlive : 10));
            if (!string.IsNullOrEmpty(Field(3)))
                builder.WithCredentials(Field(3), Field(4));
            options = builder.Build();
            qualityOfService = Enum.TryParse(Field(10), out MqttQualityOfServiceLevel qos) ? qos : MqttQualityOfServiceLevel.AtMostOnce;
            Client.ApplicationMessageReceivedAsync += OnMessageReceived;
        }

        /// <summary>
        /// Connects with an empty namespace and subscribes to all of Sparkplug B; "" or the error.
        /// </summary>
        public string Connect()
        {
            lock (root)
            {
                root.Children.Clear();
                rebirthRequested.Clear();
            }
            try
            {
                Task.Run(async () =>
                {
                    await Client.ConnectAsync(options);
                    await Client.SubscribeAsync("spBv1.0/#", qualityOfService);
                }).GetAwaiter().GetResult();
                return "";
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        public void Disconnect()
        {
            try { Task.Run(() => Client.DisconnectAsync()).GetAwaiter().GetResult(); }
            catch { }
        }

        public DataTable GetChildrenElements(string path, out string errors)
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("hasChildren", typeof(bool));
            table.Columns.Add("isAttribute", typeof(bool));
            table.Columns.Add("Type", typeof(string));
            table.Columns.Add("Value", typeof(object));
            table.Columns.Add("Timestamp", typeof(DateTime));
            table.Columns.Add("IsExcluded", typeof(bool));
            table.Columns.Add("IsHidden", typeof(bool));
            table.Columns.Add("IsDeleted", typeof(bool));

            errors = "";
            if (!Client.IsConnected)
            {
                errors = "Not connected to the broker";
                return table;
            }

            string[] parts = string.IsNullOrEmpty(path) ? new string[0] : path.Split('/');
            lock (root)
            {
                Element element = Find(parts);
                if (element == null)
                {
                    if (parts.Length == 2 && !Util.ShouldNotRequestRebirthOnGetChildrenElements)
                        RequestRebirth(parts[0], parts[1]);
                    errors = $"Unknown element: {path}";
                    return table;
                }

                foreach (string child in element.Children.Keys)
                    table.Rows.Add(child, true, false, "", "", DateTime.MinValue, false, false, false);
                foreach (Metric metric in element.Metrics.Values)
                    table.Rows.Add(metric.Name, false, true, metric.Datatype < DATATYPE_NAMES.Length ? DATATYPE_NAMES[metric.Datatype] : "Unknown",
                                   GetValue(metric), DateTimeOffset.FromUnixTimeMilliseconds((long)metric.Timestamp).UtcDateTime, false, false, false);
            }
            return table;
        }

        /// <summary>
        /// spBv1.0/group/type/node[/device]: births add and replace metrics, data updates them (or
        /// asks an unknown node for a rebirth), deaths remove.
        /// </summary>
        private Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            string[] topic = e.ApplicationMessage.Topic.Split('/');
            Payload payload = TMQTTspBClient.GetPayloadFromArraySegment(e.ApplicationMessage.Payload);
            if (topic.Length < 4 || topic[0] != "spBv1.0" || payload == null)
                return Task.CompletedTask;

            string group = topic[1];
            string node = topic[3];
            string[] path = topic.Length > 4 ? new[] { group, node, topic[4] } : new[] { group, node };
            lock (root)
            {
                switch (topic[2])
                {
                    case "NBIRTH":
                    case "DBIRTH":
                        Element parent = path.Length == 2 ? GetOrAddGroup(group) : Find(new[] { group, node });
                        if (parent == null)
                        {
                            RequestRebirth(group, node);
                            break;
                        }
                        if (path.Length == 2)
                            rebirthRequested.Remove(group + "/" + node);
                        if (!parent.Children.TryGetValue(path.Last(), out Element element))
                        {
                            element = parent.Children[path.Last()] = new Element();
                            Util.ChildrenElementChangedCallback?.Invoke(string.Join("/", path), "added");
                        }
                        element.Metrics.Clear();
                        SetMetrics(element, payload);
                        break;
                    case "NDATA":
                    case "DDATA":
                        Element known = Find(path);
                        if (known == null)
                            RequestRebirth(group, node);
                        else
                            SetMetrics(known, payload);
                        break;
                    case "NDEATH":
                    case "DDEATH":
                        if (Find(path.Take(path.Length - 1).ToArray())?.Children.Remove(path.Last()) == true)
                            Util.ChildrenElementChangedCallback?.Invoke(string.Join("/", path), "deleted");
                        break;
                }
            }
            return Task.CompletedTask;
        }

        private Element GetOrAddGroup(string group)
        {
            if (!root.Children.TryGetValue(group, out Element element))
                element = root.Children[group] = new Element();
            return element;
        }

        private Element Find(string[] path)
        {
            Element element = root;
            foreach (string part in path)
            {
                if (!element.Children.TryGetValue(part, out element))
                    return null;
            }
            return element;
        }

        /// <summary>
        /// Data metrics may leave out the datatype and timestamp: the birth's datatype and the
        /// payload's timestamp stand in for them.
        /// </summary>
        private static void SetMetrics(Element element, Payload payload)
        {
            foreach (Metric metric in payload.Metric)
            {
                if (metric.Name == null)
                    continue;
                if (metric.Datatype == 0 && element.Metrics.TryGetValue(metric.Name, out Metric born))
                    metric.Datatype = born.Datatype;
                if (metric.Timestamp == 0)
                    metric.Timestamp = payload.Timestamp;
                element.Metrics[metric.Name] = metric;
            }
        }

        private static object GetValue(Metric metric)
        {
            if (metric.IsNull)
                return null;
            switch (metric.Datatype)
            {
                case 1: case 2: case 3: return unchecked((int)metric.IntValue.GetValueOrDefault());
                case 4: return unchecked((long)metric.LongValue.GetValueOrDefault());
                default: return (object)metric.IntValue ?? (object)metric.LongValue ?? (object)metric.FloatValue ?? (object)metric.DoubleValue
                                ?? (object)metric.BooleanValue ?? metric.StringValue;
            }
        }

        /// <summary>
        /// As a Sparkplug B host does for a node it has no birth for: NCMD with "Node Control/Rebirth"
        /// = true, once until the node's next birth.
        /// </summary>
        private void RequestRebirth(string group, string node)
        {
            if (!rebirthRequested.Add(group + "/" + node))
                return;
            var payload = new Payload() { Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            payload.Metric.Add(TMQTTspBClient.CreateMetric("", "Node Control/Rebirth", 11, true));
            _ = Client.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic($"spBv1.0/{group}/NCMD/{node}")
                .WithPayload(TMQTTspBClient.Serialize(payload))
                .Build());
        }
    }
}
