/*
 * Defines the XmlSerializer model of the simulator configuration: a MQTTspBSimulator root with
 * ConnectionParameters, PayloadSettings and SimulatorControl, where the group inside
 * PayloadSettings holds the node list. The accessors wrap reads of possibly missing sections in
 * try/catch and return fallbacks instead: empty strings, port 1883, false, zero counts or null.
 * The class also saves itself to its own path or a default one, and writes or deletes a separate
 * temporary copy.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using T.Library;
using System.IO;
using System;

namespace MQTTspBSimulator.Classes.XmlParser
{
    [XmlRoot("MQTTspBSimulator", Namespace = "")]
    public class SimulatorConfigFile
    {
        [XmlElement("ConnectionParameters")]
        public ConnectionParameters ConnectionParameters { get; set; }
        [XmlElement("PayloadSettings")]
        public PayloadSettings PayloadSettings { get; set; }
        [XmlElement("SimulatorControl")]
        public SimulatorControl SimulatorControl { get; set; }

        /// <summary>
        /// Kept out of the XML, so the saved file never contains its own path. SimulationHelper
        /// sets it after loading.
        /// </summary>
        [XmlIgnore]
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// A per-instance lock, so it serializes saves from the same object only.
        /// </summary>
        private object fileAccessLock = new object();

        public void SaveXmlConfigurationFile()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(SimulatorConfigFile));
                // Without a file path the configuration is written to the default
                // MQTTspBSimulator.config.xml in the common tools settings folder, where the
                // application looks for it at startup.
                string file = string.IsNullOrEmpty(this.ConfigurationFile) ? ProductPaths.ToolsSettings + "MQTTspBSimulator.config.xml" : this.ConfigurationFile;
                lock (fileAccessLock)
                {
                    using (TextWriter writer = new StreamWriter(file))
                        serializer.Serialize(writer, this);
                }
            }
            catch (Exception exp) { TException.Log(exp); }
        }

        /// <summary>
        /// The same path that SaveTemporaryXmlConfigurationFile and
        /// DeleteTemporaryXmlConfigurationFile build for themselves.
        /// </summary>
        public static string TEMP_XML_PATH = ProductPaths.ToolsSettings + "MQTTspBSimulatorTemp.config.xml";

        public void SaveTemporaryXmlConfigurationFile()
        {
            try
            {
                string filePath = ProductPaths.ToolsSettings + "MQTTspBSimulatorTemp.config.xml";

                // File.Create makes or truncates the file, and Close releases its handle before
                // StreamWriter opens it again.
                File.Create(filePath)?.Close();
                if (!File.Exists(filePath))
                    return;

                var serializer = new XmlSerializer(typeof(SimulatorConfigFile));
                using (TextWriter writer = new StreamWriter(filePath))
                    serializer.Serialize(writer, this);
            }
            catch (Exception exp) { TException.Log(exp); }
        }

        public void DeleteTemporaryXmlConfigurationFile()
        {
            try
            {
                string filePath = ProductPaths.ToolsSettings + "MQTTspBSimulatorTemp.config.xml";

                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            catch (Exception exp) { TException.Log(exp); }
        }

        public GroupID GetGroupID()
        {
            try
            {
               GroupID grp = this.PayloadSettings.GroupID;
               // A group missing from the XML is replaced by a default group named GroupID with
               // one default node. Only a missing PayloadSettings gives null, through the caught
               // exception.
               if(grp == null) { grp = SimulatorConfigFile.CreateDefaultGroupID(); }
               return grp;
            }catch { }
            return null;
        }

        public static GroupID CreateDefaultGroupID()
        {
            return new GroupID()
            {
                Name = "GroupID",
                NodeIDs = new NodeIDs() {
                    NodeIDsList = new List<NodeID>() { NodeID.CreateDefaultNodeID(0) }
                }
            };
        }

        public int GetNumberOfNodes()
        {
            // Reads the configured group directly. With no PayloadSettings or GroupID, the caught
            // exception gives 0.
            try { return this.PayloadSettings.GroupID.GetNodeIdList().Count; } catch { }
            return 0;
        }
        public NodeID GetNodeAtIndex(int index)
        {
            // An index outside the list, or missing sections, give null rather than an exception.
            try { return this.PayloadSettings.GroupID.GetNodeIdList()[index]; } catch { }
            return null;
        }
        public string GetBrokerUrl()
        {
            try { return this.ConnectionParameters.BrokerUrl; } catch { }
            return "";
        }
        public int GetBrokerPort()
        {
            // 1883 comes back only when ConnectionParameters is absent. If only the BrokerPort
            // element is missing, XmlSerializer leaves the int at 0, and 0 is returned.
            try { return this.ConnectionParameters.BrokerPort; } catch { }
            return 1883;
        }
        public string GetUserName()
        {
            try { return this.ConnectionParameters.UserName; } catch { }
            return "";
        }
        public string GetPassword()
        {
            try { return this.ConnectionParameters.Password; } catch { }
            return "";
        }
        public bool GetIsMinimized()
        {
            // These flags fall back to false when SimulatorControl is absent.
            try { return this.SimulatorControl.Minimized; } catch { }
            return false;
        }
        public bool GetConnectOnStartup()
        {
            try { return this.SimulatorControl.ConnectOnStartup; } catch { }
            return false;
        }
        public bool GetSendDataOnStartup()
        {
            try { return this.SimulatorControl.PublishDataOnStartup; } catch { }
            return false;
        }
        public bool GetBlockConfigurationFields()
        {
            try { return this.SimulatorControl.BlockConfigurationFields; } catch { }
            return false;
        }

        public int GetTotalNumberOfDevices()
        {
            try
            {
                // Goes through GetGroupID, so a config without a group counts the default node's
                // devices. For example, nodes with 2 and 3 devices give 5.
                GroupID groupId = this.GetGroupID();
                if (groupId == null)
                    return 0;
                int count = 0;
                foreach (NodeID nodeId in groupId.GetNodeIdList())
                    count += nodeId.GetNumberOfDevices();
                return count;
            }
            catch { }
            return 0;
        }
    }

    public class ConnectionParameters
    {
        [XmlElement("BrokerUrl")]
        public string BrokerUrl { get; set; }
        [XmlElement("BrokerPort")]
        public int BrokerPort { get; set; }
        [XmlElement("UserName")]
        public string UserName { get; set; }
        [XmlElement("Password")]
        public string Password { get; set; }
    }

    public class PayloadSettings
    {
        [XmlElement("GroupID")]
        public GroupID GroupID { get; set; }
    }

    public class GroupID
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlElement("NodeIDs")]
        public NodeIDs NodeIDs { get; set; }
        /// <summary>
        /// Returns the configured list object itself, so changes made through it alter the
        /// configuration. Missing sections give a new empty list on each call.
        /// </summary>
        public List<NodeID> GetNodeIdList()
        {
            try
            {
                if (this.NodeIDs == null) { return new List<NodeID>(); }
                if (this.NodeIDs.NodeIDsList == null) { return new List<NodeID>(); }
                return this.NodeIDs.NodeIDsList;
            }
            catch { }
            return new List<NodeID>();
        }
    }
}
