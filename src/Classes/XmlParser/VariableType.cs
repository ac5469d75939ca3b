/*
 * Data types a Variable can have; String is the default value.
 */
namespace MQTTspBSimulator.Classes.XmlParser
{
	public enum VariableType
	{
		String,
		Integer,
		Double,
		Boolean
	}
}
