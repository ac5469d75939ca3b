/*
 * Wraps one Sparkplug B edge node session on a TMQTTspBClient: the node's birth, data and death
 * payloads, its rebirth command handling and a worker thread. Connect attaches the client handlers
 * once. On every connect the node subscribes to its NCMD and DCMD topics and publishes NBIRTH plus
 * one DBIRTH per device, and the first connect also starts the worker. Received messages are
 * queued in arrivedMessages under its lock and handled by the worker about once a second; the
 * worker also reconnects when the link is down. Disconnect sets the worker's stop flag, clears
 * pending payloads and drops the client, after which every publish returns a null-instance
 * failure.
 */
using MQTTnet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using T.Library;
using MQTTspBSimulator.Classes.XmlParser;
using MQTTspBLibrary;
using MQTTspBLibrary.Com.Cirruslink.Sparkplug.Protobuf;

namespace MQTTspBSimulator.Classes
{
    class MqttConnection
    {
        public delegate void LogMessageHandler(string logMessage);
        public delegate void ConnectedAsync(MqttClientConnectedEventArgs e);
        public delegate void DisconnectedAsync(MqttClientDisconnectedEventArgs e);
        public delegate void MessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e);

        public event LogMessageHandler OnLogMessage;
        public event ConnectedAsync OnConnected;
        public event DisconnectedAsync OnDisconnected;
        public event MessageReceivedAsync OnMessageReceived;

        /// <summary>
        /// True until the connected handler starts the worker. Disconnect sets it back so a later
        /// start is allowed.
        /// </summary>
        private bool canStartThread = true;
        /// <summary>
        /// A second set of handlers would run the subscribe-and-birth sequence twice per connect.
        /// </summary>
        private bool handlersAdded;
        /// <summary>
        /// Written by the client's receive handler and drained by the worker; both sides lock on
        /// this list.
        /// </summary>
        public List<MqttApplicationMessage> arrivedMessages {get;set; }
        public TMQTTspBClient tmqttClient { get; set; }
        public NodeID nodeID { get; set; }
        public GroupID groupID { get; set; }
        /// <summary>
        /// Holds only devices with at least one variable, so every DBIRTH, DDATA and DDEATH sent
        /// here is for a device with variables behind it.
        /// </summary>
        public List<DeviceID> listOfDeviceIds { get; set; }
        /// <summary>
        /// Sent and cleared by the worker under its lock; Disconnect also clears it.
        /// </summary>
        public List<TopicAndPayload> payloadsToPublish { get; set; }
        /// <summary>
        /// Set by the worker when it begins running. InitializeThread polls it and StopThread
        /// resets it.
        /// </summary>
        private bool startedThread;
        private bool stopThread;
        private Thread thread;
        private int connectionIndex;

        public MqttConnection(string brokerUrl, int brokerPort, string clientId, string userName, string password, GroupID groupID, NodeID nodeID, int connectionIndex)
        {
            this.connectionIndex = connectionIndex;
            this.groupID = groupID;
            this.nodeID = nodeID;
            arrivedMessages = new List<MqttApplicationMessage>();
            payloadsToPublish = new List<TopicAndPayload>();
            listOfDeviceIds = new List<DeviceID>();
            if (nodeID != null && nodeID.DeviceIDs != null && nodeID.DeviceIDs.DeviceIDsList != null)
            {
                foreach (DeviceID did in nodeID.DeviceIDs.DeviceIDsList)
                {
                    if (did.DeviceVariables != null && did.DeviceVariables.VariablesList != null && did.DeviceVariables.VariablesList.Count >= 1)
                        listOfDeviceIds.Add(did);
                }
            }
            tmqttClient = new TMQTTspBClient();
            // Group and node names are read here, so both groupID and nodeID must be non-null.
            // ConnectionInfo only creates connections for a found group and node.
            tmqttClient.PrepareConnect(brokerUrl, brokerPort, clientId, userName, password, groupID.Name, nodeID.Name);
        }

        public void Connect()
        {
            if (tmqttClient == null)
                return;
            // Handlers are added on the first Connect call only, since PublishPendingMessages calls
            // Connect again when the link is down.
            if (!handlersAdded)
            {
                handlersAdded = true;
                tmqttClient.OnConnected += delegate (MqttClientConnectedEventArgs e)
                {
                    // Runs on every connect, including the worker's reconnects, so a restored link
                    // gets fresh subscriptions and a full NBIRTH/DBIRTH set. A failed subscribe is
                    // logged, but the births are still published.
                    TValidationResult result = SubscribeToRebirthTopics();
                    if (!result.IsValid)
                        OnLogMessage?.Invoke(result.Error);

                    result = PublishBirthPayloads();
                    if (!result.IsValid)
                        OnLogMessage?.Invoke(result.Error);

                    // InitializeThread blocks this handler until the worker has set startedThread,
                    // so the thread is running before OnConnected is raised.
                    if (canStartThread)
                    { 
                        // After Publishing NBIRTH and DBIRTH
                        InitializeThread();
                        canStartThread = false;
                    }
                    OnConnected?.Invoke(e);
                };
                // The worker thread keeps running when the link drops, so it can reconnect and
                // resync; Disconnect stops it.
                tmqttClient.OnDisconnected += delegate (MqttClientDisconnectedEventArgs e)
                {
                    OnDisconnected?.Invoke(e);
                };
                tmqttClient.OnMessageReceived += delegate (MqttApplicationMessageReceivedEventArgs e)
                {
                    lock (arrivedMessages)
                        arrivedMessages.Add(e.ApplicationMessage);
                    OnMessageReceived?.Invoke(e);
                };
            }

            // A failed connect is only logged. Once the worker has started, it retries on its next
            // pass.
            TValidationResult res = tmqttClient.Connect();
            if (!res.IsValid)
            {
                OnLogMessage?.Invoke(res.Error);
                return;
            }
        }

        public void Disconnect()
        {
            // Stops the worker first so it doesn't reconnect the client being torn down. The
            // worker sees the flag after its current pass and sleep.
            StopThread();
            lock (payloadsToPublish)
                payloadsToPublish.Clear();
            // Allows the next connected event to start a worker again.
            canStartThread = true;
            if (this.IsConnected())
            {
                try
                {
                    // Exceptions from the client's disconnect are swallowed so the client
                    // reference is still cleared below.
                    tmqttClient.Disconnect(); 
                }
                catch { }
            }
            // With the client null, Connect returns at once, and every subscribe and publish
            // helper returns a failed TValidationResult instead of throwing.
            tmqttClient = null;
        }

        public bool IsConnected()
        {
            if (tmqttClient == null) { return false; }
            return tmqttClient.IsConnected;
        }

        public TValidationResult SubscribeToRebirthTopics()
        {
            TValidationResult result = SubscribeToNodeRebirthTopic(groupID.Name);
            if (!result.IsValid) { return result; }
            // The node subscription comes first. If it fails, the device subscription is not
            // attempted.
            return SubscribeToDeviceRebirthTopic(groupID.Name, nodeID.Name);
        }

        public TValidationResult PublishBirthPayloads()
        {
            // A failed NBIRTH returns here with no DBIRTH sent. DBIRTH failures don't stop the
            // loop, and only the last one is returned: with devices A, B and C where A and C fail,
            // C's error comes back.
            TValidationResult result = PublishNBIRTHPayload(groupID.Name, nodeID.Name);
            if (!result.IsValid) { return result; }

            TValidationResult lastFailure = TValidationResult.ValidResult;
            foreach (var deviceId in listOfDeviceIds)
            {
                result = PublishDBIRTHPayload(groupID.Name, nodeID.Name, deviceId.Name, deviceId.DeviceVariables.VariablesList);
                if (!result.IsValid) { lastFailure = result; }
            }

            return lastFailure;
        }

        public TValidationResult PublishDeathPayloads()
        {
            // Follows the same last-failure rule as PublishBirthPayloads. If DDEATH fails for
            // device B and NDEATH succeeds, B's error is returned.
            TValidationResult lastFailure = TValidationResult.ValidResult;
            foreach (var deviceId in listOfDeviceIds)
            {
                TValidationResult result = PublishDEATHPayload(groupID.Name, nodeID.Name, deviceId.Name);
                if (!result.IsValid) { lastFailure = result; }
            }
            // NDEATH is sent once, after the devices' DDEATH, also for a node without devices.
            TValidationResult nodeResult = PublishDEATHPayload(groupID.Name, nodeID.Name, null);
            if (!nodeResult.IsValid) { lastFailure = nodeResult; }
            return lastFailure;
        }

        public TValidationResult PublishDataPayload(Random random)
        {
            TValidationResult lastFailure = TValidationResult.ValidResult;
            foreach (var deviceId in listOfDeviceIds)
            {
                // Sends one DDATA per device right away through the client. With no devices,
                // nothing is sent and a valid result comes back.
                TValidationResult result = AddTopicAndPayloadToBePublished(groupID.Name, nodeID.Name, deviceId.Name, deviceId.DeviceVariables.VariablesList, random);
                if (!result.IsValid) { lastFailure = result; }
            }

            return lastFailure;
        }

        private TValidationResult SubscribeToNodeRebirthTopic(string groupId)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Subscribe to Node Rebirth - TMQTTspBClient Instance is null");

            // Subscribes to this node's NCMD only, so another node's rebirth command is not taken.
            string topic = "spBv1.0/" + groupId + "/NCMD/" + nodeID.Name;
            TValidationResult result = tmqttClient.SubscribeToTopic(topic);

            return result;
        }

        private TValidationResult SubscribeToDeviceRebirthTopic(string groupId, string nodeId)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Subscribe to Device Rebirth - TMQTTspBClient Instance is null");

            // The trailing /# matches DCMD for every device under this node, for example
            // spBv1.0/G1/DCMD/N1/Pump.
            string topic = "spBv1.0/" + groupId + "/DCMD/" + nodeId + "/#";
            TValidationResult result = tmqttClient.SubscribeToTopic(topic);

            return result;
        }

        private TValidationResult PublishNBIRTHPayload(string groupId, string nodeId)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Publish NBIRTH - TMQTTspBClient Instance is null");

            // Publish NBIRTH with Metric Node Control Rebirth = False
            string pubtopic = "spBv1.0/" + groupId + "/NBIRTH/" + nodeId;
            Payload payload = new Payload();
            // The NBIRTH carries only the rebirth control metric, with the value false.
            payload.Metric.Add(TMQTTspBClient.CreateMetric(pubtopic, "Node Control/Rebirth", 3, false));
            TopicAndPayload topicAndPayload = new TopicAndPayload(pubtopic, payload);
            TValidationResult result = tmqttClient.PublishNBIRTHPayload(topicAndPayload);

            return result;
        }

        private TValidationResult PublishDBIRTHPayload(string groupId, string nodeId, string deviceId, List<Variable> variables)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Publish DBIRTH - TMQTTspBClient Instance is null");

            // Publish DBIRTH with one metric per device variable
            string pubtopic = "spBv1.0/" + groupId + "/DBIRTH/" + nodeId + "/" + deviceId;
            Payload payload = new Payload();
            foreach (Variable variable in variables)
                payload.Metric.Add(TMQTTspBClient.CreateMetric(pubtopic, variable.Name, 0, variable.InitialValue, variable.Type));
            TopicAndPayload topicAndPayload = new TopicAndPayload(pubtopic, payload);
            TValidationResult result = tmqttClient.PublishDBIRTHPayload(topicAndPayload);

            return result;
        }

        private TValidationResult PublishDEATHPayload(string groupId, string nodeId, string deviceId)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Publish DEATH Payload - TMQTTspBClient Instance is null");

            // The "will" message doesn't get published to the broker when explicitly disconnected, so we have to publish it ourselves.
            // Publish DDEATH for a device, or NDEATH when no device is given
            string pubtopic = "spBv1.0/" + groupId + "/DDEATH/" + nodeId + "/" + deviceId;
            Payload payload = new Payload();
            TopicAndPayload topicAndPayload = new TopicAndPayload(pubtopic, payload);
            // Death payloads carry no metrics. When deviceId is null, the DDEATH topic built above
            // is replaced by the NDEATH topic.
            if (deviceId != null)
                return tmqttClient.PublishDDEATHPayload(topicAndPayload);

            // Publish NDEATH
            pubtopic = "spBv1.0/" + groupId + "/NDEATH/" + nodeId;
            payload = new Payload();
            topicAndPayload = new TopicAndPayload(pubtopic, payload);
            TValidationResult result = tmqttClient.PublishNDEATHPayload(topicAndPayload);

            return result;
        }

        private TValidationResult AddTopicAndPayloadToBePublished(string groupId, string nodeId, string deviceId, List<Variable> variables, Random random)
        {
            if (tmqttClient == null)
                return new TValidationResult(false, "Failed to Publish DBIRTH - TMQTTspBClient Instance is null");

            // Publish DDATA with the simulated values of the varying variables
            string pubtopic = "spBv1.0/" + groupId + "/DDATA/" + nodeId + "/" + deviceId;
            Payload payload = new Payload();
            foreach (Variable variable in variables)
            {
                // Variables without VariationFlag keep their value and are left out of the DDATA.
                // If none vary, a DDATA with no metrics is still sent.
                if (!variable.VariationFlag) { continue; }

                // SimulateNewValue updates the variable object itself, which is the same object
                // held in the loaded configuration, so the configuration keeps the latest value.
                variable.SimulateNewValue(random);
                payload.Metric.Add(TMQTTspBClient.CreateMetric(pubtopic, variable.Name, 0, variable.Value, variable.Type));
            }

            TopicAndPayload topicAndPayload = new TopicAndPayload(pubtopic, payload);

            return tmqttClient.PublishDDATAPayload(topicAndPayload);
        }

        private void InitializeThread()
        {
            if (thread == null)
            {
                thread = new Thread(MainThread);
                thread.Start();
                // Waits in 100 ms steps until MainThread sets startedThread. The thread field
                // stays non-null while the worker runs, so a second call starts nothing.
                while (!startedThread) { Thread.Sleep(100); }
            }
        }

        private void StopThread()
        {
            if (thread != null)
            {
                stopThread = true;
                // The thread isn't joined; it ends on its own at its next check of stopThread.
                thread = null;
            }
            startedThread = false;
        }

        private void MainThread(object obj)
        {
            // Initialize Thread and Set Culture
            startedThread = true;
            // Sets this thread's culture to invariant, so number and date formatting done on it
            // doesn't depend on the machine's regional settings.
            try { Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; }
            catch (Exception ) { }

            // Each pass handles received commands, then runs the reconnect check and sends pending
            // payloads, then sleeps 1000 ms. An exception in a pass is logged and the loop goes
            // on.
            while (!stopThread)
            {
                try
                {
                    // Process Arrived Messages
                    ProcessArrivedMessages();

                    // Publish Payload if Avaliable
                    PublishPendingMessages();
                }
                catch(Exception exp) { OnLogMessage?.Invoke(exp.Message); }
                finally { Thread.Sleep(1000); }
            }
        }

        private void ProcessArrivedMessages()
        {
            // The lock covers processing and clearing, and the receive handler adds under the same
            // lock.
            lock(arrivedMessages)
            {
                // Births are published while the lock is held, so the receive handler waits until
                // the whole batch is processed and cleared.
                foreach(var message in arrivedMessages)
                {
                    string topic = message.Topic;
                    Payload payload = TMQTTspBClient.GetPayloadFromArraySegment(message.Payload);
                    // A null decode result skips the message, which is still cleared below.
                    if (payload == null) { continue; }

                    bool isNodeCommand = topic.IndexOf("/NCMD/", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isDeviceCommand = topic.IndexOf("/DCMD/", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (payload.Metric == null || payload.Metric.Count < 1)
                        continue;

                    bool publishBirth = false;
                    // Only the first metric's name decides, and matching ignores case. For
                    // example, an NCMD on spBv1.0/G1/NCMD/N1 whose first metric is Node
                    // Control/Rebirth republishes NBIRTH and every DBIRTH; so does a DCMD with
                    // Device Control/Rebirth.
                    string name = payload.Metric[0].Name;
                    if (isNodeCommand && string.Equals(name, "Node Control/Rebirth", StringComparison.OrdinalIgnoreCase)) { publishBirth = true; }
                    if (isDeviceCommand && string.Equals(name, "Device Control/Rebirth", StringComparison.OrdinalIgnoreCase)) publishBirth = true;

                    if (publishBirth)
                        PublishBirthPayloads();
                }

                // Clears arrived Message stack, simply process this message
                arrivedMessages.Clear();
            }
        }

        private void PublishPendingMessages()
        {
            // Resync if Not Connected
            if (!IsConnected())
            {
                // Keeps the connected handler from trying to start another worker when this
                // reconnect succeeds.
                canStartThread = false;
                Connect();
            }

            lock(payloadsToPublish)
            {
                foreach(TopicAndPayload payload in payloadsToPublish)
                {
                    try
                    {
                        tmqttClient.PublishDDATAPayload(payload);
                    }
                    catch (Exception exp)
                    {
                        Console.WriteLine("Exception in Publish Payload: " + exp.Message);
                    }
                    // Waits 30 ms between sends. A failed send goes to the console, not to
                    // OnLogMessage, and is dropped when the list is cleared.
                    Thread.Sleep(30);
                }
                payloadsToPublish.Clear();
            }

        }
    }
}
