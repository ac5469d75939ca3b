/*
 * Holds the simulator's current configuration. The constructor parses the XML file into
 * SimulatorConfig, SetNewSimulatorSettings swaps in another object, and SaveXmlConfigurationFile
 * copies connection and control values into it before writing it out. SimulatorConfig is null when
 * parsing failed.
 */
using MQTTspBSimulator.Classes.XmlParser;
using System;
using System.IO;
using System.Xml.Serialization;
using T.Library;

namespace MQTTspBSimulator.Classes
{
    class SimulationHelper
    {
        public bool IsCustomLoad { get; private set; } = false;
        public SimulatorConfigFile SimulatorConfig { get; private set; }

        private Random random;
        private string xmlConfigFile = string.Empty;
        
        public SimulationHelper(Random random, string xmlConfigFile)
        {
            this.xmlConfigFile = xmlConfigFile;
            this.random = random;
            // A file that can't be read or parsed leaves SimulatorConfig null instead of throwing.
            this.SimulatorConfig = ParseXmlConfigurationFile(xmlConfigFile);
        }

        /// <summary>
        /// Sets new simulator settings.
        /// </summary>
        /// <param name="simulator">The simulator.</param>
        public void SetNewSimulatorSettings(SimulatorConfigFile simulator)
        {
            this.SimulatorConfig = simulator;
        }

        /// <summary>
        /// Parses the XML configuration file.
        /// </summary>
        /// <param name="xmlFile">The XML file.</param>
        /// <returns></returns>
        public static SimulatorConfigFile ParseXmlConfigurationFile(string xmlFile)
        {
            try
            {
                var deserializer = new XmlSerializer(typeof(SimulatorConfigFile));
                SimulatorConfigFile simulatorConfigurationFile = null;
                using (var reader = new StreamReader(xmlFile))
                    simulatorConfigurationFile = (SimulatorConfigFile)deserializer.Deserialize(reader);
                // Storing the source path makes SimulatorConfigFile.SaveXmlConfigurationFile write
                // back to the same file.
                simulatorConfigurationFile.ConfigurationFile = xmlFile;
                return simulatorConfigurationFile;
            }
            catch (Exception excp)
            {
                // Any failure, from a missing file to invalid XML or a wrong root element, is
                // logged and ends in null.
                Console.WriteLine("Failed to Parse XML File :: " + excp.Message);
                TException.Log(excp);
            }

            return null;
        }

        public void SaveXmlConfigurationFile(string brokerURL, int brokerPort,
            string userName, string password, bool isMinimized, bool sendDataOnStartup,
            bool connectOnStartup, bool blockConfigurationFields)
        {
            // Needs SimulatorConfig with both ConnectionParameters and SimulatorControl present.
            // If either is missing, a NullReferenceException reaches the caller before anything is
            // written.
            this.SimulatorConfig.ConnectionParameters.BrokerUrl = brokerURL;
            this.SimulatorConfig.ConnectionParameters.BrokerPort = brokerPort;
            this.SimulatorConfig.ConnectionParameters.UserName = userName;
            this.SimulatorConfig.ConnectionParameters.Password = password;

            this.SimulatorConfig.SimulatorControl.Minimized = isMinimized;
            this.SimulatorConfig.SimulatorControl.PublishDataOnStartup = sendDataOnStartup;
            this.SimulatorConfig.SimulatorControl.ConnectOnStartup = connectOnStartup;
            this.SimulatorConfig.SimulatorControl.BlockConfigurationFields = blockConfigurationFields;

            // Writes to ConfigurationFile, or to the default settings path when that is empty.
            this.SimulatorConfig.SaveXmlConfigurationFile();
        }
    }
}
