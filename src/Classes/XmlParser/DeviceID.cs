/*
 * XML-mapped device with a Name attribute and a Variables element. GetVariables returns its
 * variable list, or a new empty list when the Variables element is absent.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	public class DeviceID
	{
		/// <summary> Name  </summary>
		[XmlAttribute("Name")]
		public string Name { get; set; } = "";

		/// <summary> Device variables </summary>
		[XmlElement("Variables")]
		public Variables DeviceVariables { get; set; }

		public List<Variable> GetVariables()
		{
			try
			{
				return DeviceVariables.VariablesList;
			}
			catch
			{

			}
			return new List<Variable>();
		}
	}
}
