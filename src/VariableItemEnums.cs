/*
 * TypeEnum lists String, Double and Int; SamplingEnum lists Constant and Variable.
 */
namespace MQTTspBSimulator
{
	public enum TypeEnum
	{
		String,
		Double,
		Int
	}

	public enum SamplingEnum
	{
		Constant,
		Variable
	}
}
