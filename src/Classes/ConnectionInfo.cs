/*
 * Turns the simulator configuration into one MqttConnection per configured node and drives those
 * connections as a group. CreateClientConnection reads the broker settings, group and nodes from
 * SimulationClass.SimulatorConfig, then connects each node and forwards its log, connect,
 * disconnect and message events through this class's own events. PublishDDATAMessages and
 * PublishDeathMessages go through every connection with one shared Random and log each failed
 * result. DisposeConnection publishes deaths, disconnects, and then drops both the config
 * reference and the connection list.
 */
using MQTTnet;
using MQTTspBLibrary;
using MQTTspBSimulator.Classes.XmlParser;
using System;
using System.Collections.Generic;
using System.Windows;
using T.Library;

namespace MQTTspBSimulator.Classes
{
    class ConnectionInfo
    {
        public delegate void LogDataHandler(string logMessage);
        public delegate void ConnectedAsync(MqttClientConnectedEventArgs e);
        public delegate void DisconnectedAsync(MqttClientDisconnectedEventArgs e);
        public delegate void MessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e);

        public event LogDataHandler OnLogMessage;
        public event ConnectedAsync OnConnected;
        public event DisconnectedAsync OnDisconnected;
        public event MessageReceivedAsync OnMessageReceived;

        private const string CLIENT_ID = "MQTTspB_ClientSimulator";

        /// <summary>
        /// Filled by CreateClientConnection in node order. DisposeConnection sets it to null; after
        /// that the publish methods replace it with an empty list and do nothing.
        /// </summary>
        private List<MqttConnection> mqttConnections;
        /// <summary>
        /// One generator shared by every connection, so all simulated values come from a single
        /// sequence.
        /// </summary>
        private Random random;

        private SimulationHelper SimulationClass;
        public int PublishRate
        {
            get { return publishRate; }
            set { publishRate = value; }
        }
        private int publishRate = 1000;

        protected virtual void RaiseEventOnNewMessageAddedToLog(string logMessage)
        {
            OnLogMessage?.Invoke(logMessage);
        }

        public ConnectionInfo(SimulationHelper simulationClass)
        {
            this.SimulationClass = simulationClass;
            this.random = new Random();
            this.mqttConnections = new List<MqttConnection>();
        }

        public void SetNewSimulatorSettings(SimulatorConfigFile simulator)
        {
            SimulationClass.SetNewSimulatorSettings(simulator);
        }

        // Disposes of Objects after Connection
        public void DisposeConnection()
        {
            try
            {// Publish Node Death Certificates for All Nodes Connected
                // Runs before the disconnects because MqttConnection.Disconnect nulls its client.
                // After that, a death publish only returns a failure result.
                PublishDeathMessages();

                // Terminate Client Connections; Disconnect also stops the worker of a connection
                // whose link dropped and which is still trying to reconnect.
                foreach (MqttConnection conn in mqttConnections)
                    conn.Disconnect();

                // Terminate Simulation Reference
                if (SimulationClass != null)
                {
                    SimulationClass = null;
                }
            }
            catch (Exception exp)
            {
                this.OnLogMessage("Error Disposing Connection: " + exp.Message);
            }

            try 
            { 
                // Clear list of connections 
                this.mqttConnections.Clear(); 
            }
            catch { }

            // InitializeMqttConnection and SetNewSimulatorSettings both go through
            // SimulationClass, which is now null, so connecting again needs a new ConnectionInfo.
            this.mqttConnections = null;
        }

        // Create a connection for each node in the configuration file
        // And create a new thread for each node being published
        public void InitializeMqttConnection()
        {
            CreateClientConnection();
        }

        public bool IsConnected()
        {
            // Reports only the first connection's state. With nodes N1 and N2, a dropped N2 still
            // gives true while N1 is up.
            if (mqttConnections == null || mqttConnections.Count < 1) { return false; }
            return mqttConnections[0].IsConnected();
        }

        public void PublishDDATAMessages()
        {
            if (mqttConnections == null) { mqttConnections = new List<MqttConnection>(); }
            foreach (MqttConnection conn in mqttConnections)
            {
                // Each connection simulates and publishes one DDATA per device. A failure is
                // logged and the loop moves on to the next connection.
                TValidationResult result = conn.PublishDataPayload(random);
                if (!result.IsValid)
                    OnLogMessage?.Invoke(result.Error);
            }
        }

        public void PublishDeathMessages()
        {
            if (mqttConnections == null) { mqttConnections = new List<MqttConnection>(); }
            foreach (MqttConnection conn in mqttConnections)
            {
                TValidationResult result = conn.PublishDeathPayloads();
                if(!result.IsValid)
                    OnLogMessage?.Invoke(result.Error);
            }
        }

        private void CreateClientConnection()
        {
            // Gets Configuration Parameters
            string brokerUrl = SimulationClass.SimulatorConfig.GetBrokerUrl();
            int brokerPort = SimulationClass.SimulatorConfig.GetBrokerPort();
            string userName = SimulationClass.SimulatorConfig.GetUserName();
            string password = SimulationClass.SimulatorConfig.GetPassword();
            GroupID gid = SimulationClass.SimulatorConfig.GetGroupID();

            // Check if we have all of the configuration required
            if(gid == null)
            {
                // Without a group, no connections are created and nothing is logged. GetGroupID
                // returns null only when the PayloadSettings section is missing.
                MessageBox.Show($"Failed to Create Client Connection, GroupID is invalid.\nPlease check your configuration file at {SimulationClass.SimulatorConfig.ConfigurationFile}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Get Number Of Nodes
            int nodeCount = SimulationClass.SimulatorConfig.GetNumberOfNodes();
            for (int n = 0; n < nodeCount; n++)
            {
                // GetNodeAtIndex returns null for an entry it can't read, and such nodes are
                // skipped. Because n still counts them, connection indexes follow the node
                // positions in the config.
                NodeID node = SimulationClass.SimulatorConfig.GetNodeAtIndex(n);
                if (node != null)
                {
                    // A fresh GUID per node keeps the client IDs distinct, since an MQTT broker
                    // drops an existing session when another client connects with the same ID.
                    string connection_id = $"{CLIENT_ID}_{Guid.NewGuid()}";
                    MqttConnection connection = new MqttConnection(brokerUrl, brokerPort, connection_id, userName, password, gid, node, n);
                    connection.OnLogMessage += delegate (string e) {
                        OnLogMessage?.Invoke(e);
                    };
                    connection.OnConnected += delegate (MqttClientConnectedEventArgs e) {
                        OnConnected?.Invoke(e);
                    };
                    connection.OnDisconnected += delegate (MqttClientDisconnectedEventArgs e) {
                        OnDisconnected?.Invoke(e);
                    };
                    connection.OnMessageReceived += delegate (MqttApplicationMessageReceivedEventArgs e) {
                        OnMessageReceived?.Invoke(e);
                    };
                    // The forwarding delegates are attached before Connect, so events raised while
                    // connecting already reach this class's subscribers.
                    connection.Connect();
                    mqttConnections.Add(connection);
                }
            }

            // Logged once, after every node's connect attempt has been started. The outcome for
            // each node arrives through the forwarded events and logs.
            OnLogMessage.Invoke($"Connected to Broker at: {brokerUrl}:{brokerPort}");
        }
    }
}
