using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	/// <summary>
	/// Wrapper needed so XmlSerializer maps each repeated NodeID element into the list.
	/// </summary>
	public class NodeIDs
	{
		/// <summary> List of node IDs </summary>
		[XmlElement("NodeID")]
		public List<NodeID> NodeIDsList { get; set; }
	}
}
