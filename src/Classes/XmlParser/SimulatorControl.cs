using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	/// <summary>
	/// Root-level switches controlling startup behaviour.
	/// </summary>
	public class SimulatorControl
	{
		/// <summary> Connect To MQTT broker on startup </summary>
		[XmlElement("ConnectOnStartup")]
		public bool ConnectOnStartup { get; set; }

		/// <summary> Publish data dynamically </summary>
		[XmlElement("PublishDatanStartup")]
		public bool PublishDataOnStartup { get; set; }

		/// <summary> Start minimized </summary>
		[XmlElement("Minimized")]
		public bool Minimized { get; set; }

		/// <summary> Block configuration fiels </summary>
		[XmlElement("BlockConfigurationFields")]
		public bool BlockConfigurationFields { get; set; }
	}
}
