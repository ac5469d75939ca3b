/*
 * XML-mapped list of DeviceID elements. CreateDefaultDeviceIDs makes two devices named from seed
 * and seed+1 (seed 1 gives DeviceID1 and DeviceID2), each with its own freshly built default
 * variable list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	public class DeviceIDs
	{
		/// <summary> List of device </summary>
		[XmlElement("DeviceID")]
		public List<DeviceID> DeviceIDsList { get; set; }

		public static DeviceIDs CreateDefaultDeviceIDs(int seed)
		{
			return new DeviceIDs()
			{
				DeviceIDsList = new List<DeviceID>()
				{
					new DeviceID()
					{
						Name = $"DeviceID{seed}",
						DeviceVariables = Variables.CreateDefaultVariables()
					},
					new DeviceID()
					{
						Name = $"DeviceID{seed+1}",
						DeviceVariables = Variables.CreateDefaultVariables()
					}
				}
			};
		}
	}
}
