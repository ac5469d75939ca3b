using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	public class NodeID
	{
		/// <summary> The Node name </summary>
		[XmlAttribute("Name")]
		public string Name { get; set; }

		/// <summary> The device IDs </summary>
		[XmlElement("DeviceIDs")]
		public DeviceIDs DeviceIDs { get; set; }

		/// <summary>
		/// Creates a sample NodeID.
		/// </summary>
		public static NodeID CreateDefaultNodeID(int seed)
		{
			NodeID nodeID = new NodeID();
			// The increment makes a seed of 0 produce "NodeID1"; the seed is passed by value, so
			// the caller's copy is unchanged.
			seed++;											// Start at 1

			nodeID.Name = $"NodeID{seed}";
			// Every default node gets devices numbered from 1, so device names repeat across
			// nodes.
			nodeID.DeviceIDs = DeviceIDs.CreateDefaultDeviceIDs(1);

			return nodeID;
		}

		/// <summary>
		/// Retrieves the current device ID list.
		/// </summary>
		public List<DeviceID> GetDeviceIdList()
		{
			// A missing DeviceIDs element leaves the property null; the catch turns that into an
			// empty list instead of an exception.
			try
			{
				return this.DeviceIDs.DeviceIDsList;
			}
			catch
			{

			}

			return new List<DeviceID>();
		}

		/// <summary>
		/// Retrieves the number of devices.
		/// </summary>
		public int GetNumberOfDevices()
		{
			return GetDeviceIdList().Count;
		}

		/// <summary>
		/// Retrieves the current device ID at specified index.
		/// </summary>
		public DeviceID GetDeviceIdAtIndex(int index)
		{
			// An out-of-range index or missing devices yields null rather than throwing, so
			// callers must check for null.
			try
			{
				var devices = GetDeviceIdList();
				return devices[index];
			}
			catch
			{

			}
			return null;
		}

	}
}
