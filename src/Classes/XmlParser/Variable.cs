/*
 * Maps one simulated variable to and from XML attributes and produces its simulated values. Type,
 * Min, Max and InitialValue arrive as raw strings. The typed Min, Max and InitialValue are
 * recomputed on every read from those strings and VarType, with defaults filled in and the initial
 * value clamped, and the public string getters write those computed values back out.
 * SimulateNewValue resets Value to InitialValue and, when VariationFlag is set, replaces it with a
 * random value bounded by Min and Max.
 */
using System;
using System.Xml.Serialization;

using T.Library;

namespace MQTTspBSimulator.Classes.XmlParser
{
	public class Variable
	{
		#region Constants

		/// <summary>
		/// These are the fallbacks used when the Min or Max attribute is empty; for strings, Max is
		/// a length in characters.
		/// </summary>
		private const int DEFAULT_INTEGER_MIN_VALUE = 0;
		private const int DEFAULT_INTEGER_MAX_VALUE = 100;
		private const double DEFAULT_DOUBLE_MIN_VALUE = 0;
		private const double DEFAULT_DOUBLE_MAX_VALUE = 100;
		private const int DEFAULT_STRING_LENGTH = 10;

		#endregion

        #region Attributes

        [XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("Type")]
		public string TypeAsString
		{
			get
			{
				return TConvert.ToString(VarType).ToLower();
			}

			set
			{
				// A missing or empty Type attribute means a string variable.
				if (string.IsNullOrEmpty(value))
				{
					VarType = VariableType.String;
					Type = typeof(string);
					return;
				}

				// The value is matched case-insensitively against the lowercased TConvert text of
				// each VariableType. Text that matches none leaves VarType and Type as they were,
				// which on a new instance is String and string.
				var typeString = TConvert.ToString(VariableType.String).ToLower();
				var typeInteger = TConvert.ToString(VariableType.Integer).ToLower();
				var typeDouble = TConvert.ToString(VariableType.Double).ToLower();
				var typeBoolean = TConvert.ToString(VariableType.Boolean).ToLower();

				// Case-insensitive comparison
				if (string.Equals(value, typeString, StringComparison.OrdinalIgnoreCase))
				{
					VarType = VariableType.String;
					Type = typeof(string);
				}

				if (string.Equals(value, typeInteger, StringComparison.OrdinalIgnoreCase))
				{
					VarType = VariableType.Integer;
					Type = typeof(int);
				}

				if (string.Equals(value, typeDouble, StringComparison.OrdinalIgnoreCase))
				{
					VarType = VariableType.Double;
					Type = typeof(double);
				}

				if (string.Equals(value, typeBoolean, StringComparison.OrdinalIgnoreCase))
				{
					VarType = VariableType.Boolean;
					Type = typeof(bool);
				}
			}
		}

		/// <summary>
		/// Attribute used for configuration
		/// </summary>
		[XmlIgnore]
		public VariableType VarType { get; set; }

		[XmlIgnore]
		public bool VariationFlag { get; set; }

		[XmlAttribute("VariationFlag")]
		public string VariationFlagAsString
		{
			get
			{
				return TConvert.ToString(this.VariationFlag);
			}
			set
			{
				// Null or empty text gives false without calling TConvert.
				this.VariationFlag = !string.IsNullOrEmpty(value) && TConvert.ToBool(value);
			}
		}

		/// <summary>
		/// Return a value based on the type
		/// </summary>
		[XmlIgnore]
		private object Min
		{
			get
			{
				// Strings and booleans have no lower bound, so Min is an empty string for them.
				if (this.VarType == VariableType.String)
				{
					return "";
				}
				if (this.VarType == VariableType.Boolean)
				{
					return "";
				}

				// At this point, numeric value
				if (string.IsNullOrEmpty(this.minAsString))
				{
                    // An absent Min falls back to the typed default, boxed as an int or a double
                    // to match VarType.
                    if (this.VarType == VariableType.Integer)
                    {
                        return DEFAULT_INTEGER_MIN_VALUE;
                    }
                    if (this.VarType == VariableType.Double)
                    {
                        return DEFAULT_DOUBLE_MIN_VALUE;
                    }
				}

				if (this.VarType == VariableType.Integer)
				{
					// Parsed through the rounding double conversion, so "3.7" becomes 3.7 and then
					// truncates to 3; unparsable text gives 0.
					return this.ConvertValueToIntInvariantCulture(this.minAsString);
				}
				if (this.VarType == VariableType.Double)
				{
					return this.ConvertValueToInvariantCulture(this.minAsString);
				}

				return "";
			}
		}

		[XmlAttribute("Min")]
		public string MinAsString
		{
			get
			{
				// Min is never null in the code above. This getter therefore returns "" for
				// strings and booleans, and the filled-in default, such as "0", for a numeric
				// variable read without a Min attribute.
				if (this.Min != null)
				{
					return Convert.ToString(this.Min, System.Globalization.CultureInfo.InvariantCulture);
				}
				return null;
			}
			set
			{
				this.minAsString = value;
			}
		}

		private string minAsString;

		/// <summary>
		/// Return a value based on the type.
		/// </summary>
		[XmlIgnore]
		private object Max
		{
			get
			{
				if (VarType == VariableType.Boolean)
				{
					return "";
				}

				// At this point, numeric or string
				if (string.IsNullOrEmpty(this.maxAsString))
				{
					// For strings, Max is the length of the generated text: 10 characters unless
					// it is set.
					if (this.VarType == VariableType.String)
					{
						return Variable.DEFAULT_STRING_LENGTH;
					}
					if (this.VarType == VariableType.Integer)
					{
						return Variable.DEFAULT_INTEGER_MAX_VALUE;
					}
					if (this.VarType == VariableType.Double)
					{
						return Variable.DEFAULT_DOUBLE_MAX_VALUE;
					}
				}

				// String length and integer
				if (this.VarType == VariableType.String)
				{
					return this.ConvertValueToIntInvariantCulture(this.maxAsString);
				}
				if (this.VarType == VariableType.Integer)
				{
					return this.ConvertValueToIntInvariantCulture(this.maxAsString);
				}
				if (this.VarType == VariableType.Double)
				{
					return this.ConvertValueToInvariantCulture(this.maxAsString);
				}

				return "";
			}
		}

		[XmlAttribute("Max")]
		public string MaxAsString
		{
			get
			{
				if (this.Max != null)
				{
					return Convert.ToString(this.Max, System.Globalization.CultureInfo.InvariantCulture);
				}
				return null;
			}
			set
			{
				this.maxAsString = value;
			}
		}
		private string maxAsString;

		[XmlAttribute("InitialValue")]
		public string InitialValueAsString
		{
			get
			{
				if (this.InitialValue != null)
				{
					return Convert.ToString(this.InitialValue, System.Globalization.CultureInfo.InvariantCulture);
				}
				return null;
			}
			set
			{
				this.initialValueAsString = value;
			}
		}

		/// <summary>
		/// Get the InitialValue
		/// </summary>
		[XmlIgnore]
		public object InitialValue
		{
			get
			{
				if (this.VarType == VariableType.String)
				{
					return this.initialValueAsString;
				}
				if (this.VarType == VariableType.Boolean)
				{
					return !string.IsNullOrEmpty(this.initialValueAsString) && TConvert.ToBool(this.initialValueAsString);
				}

				// At this point, integer or double
				object finalValue = this.Min;

				// Initial is there?
				if (!string.IsNullOrEmpty(this.initialValueAsString))
				{
					// Numeric values start from Min. A given initial value outside Min..Max is
					// replaced by Min, not by the nearest bound. For example, with Min 12, Max 24
					// and an initial value of 0, the result is 12.0.
					if (this.VarType == VariableType.Integer)
					{
						var minimum = this.ConvertValueToIntInvariantCulture(this.Min);
						var maximum = this.ConvertValueToIntInvariantCulture(this.Max);
						// Unparsable initial text converts to 0, which is kept if 0 lies between
						// Min and Max.
						var initialValue = this.ConvertValueToIntInvariantCulture(this.initialValueAsString);
						if (initialValue < minimum || initialValue> maximum)
						{
							initialValue = minimum;
						}
						finalValue = initialValue;
					}

					if (this.VarType == VariableType.Double)
					{
						var minimum = this.ConvertValueToInvariantCulture(this.Min);
						var maximum = this.ConvertValueToInvariantCulture(this.Max);
						var initialValue = this.ConvertValueToInvariantCulture(this.initialValueAsString);
						if (initialValue < minimum || initialValue > maximum)
						{
							initialValue = minimum;
						}
						finalValue = initialValue;
					}
				}

				return finalValue;
			}
		}

		/// <summary>
		/// These values are setup for each variable
		/// </summary>
		[XmlIgnore]
		private string initialValueAsString;

		/// <summary>
		/// Data type of the variable, string by default
		/// </summary>
		[XmlIgnore]
		public Type Type { get; set; } = typeof(string);

		/// <summary>
		/// This is the value (if newly generated)
		/// </summary>
		[XmlIgnore]
		public object Value { get; private set; }

		#endregion

		/// <summary>
		/// Simulate new variable value
		/// </summary>
		public void SimulateNewValue(Random random)
		{
			// Default back to original
			this.Value = this.InitialValue;

			// Only simulate value if flag set
			if (!this.VariationFlag)
			{
				// Non-varying variables keep the InitialValue assigned just above.
				return;
			}

			// Create a new value based on the type
			object randomValue = null;
			if (this.VarType == VariableType.String)
			{
				randomValue = this.GetRandomString(this.Max, random);
			}
			if (this.VarType == VariableType.Boolean)
			{
				// Next(0, 2) returns 0 or 1, so true and false are equally likely.
				randomValue = random.Next(0, 2) == 1;
			}
			if (this.VarType == VariableType.Integer)
			{
				var minimum = this.ConvertValueToIntInvariantCulture(this.Min);
				var maximum = this.ConvertValueToIntInvariantCulture(this.Max);
				// The upper bound of Random.Next is exclusive. Min 10 and Max 35 yield 10 through
				// 34, Max equal to Min yields Min, and Max below Min throws
				// ArgumentOutOfRangeException.
				randomValue = random.Next(minimum, maximum);
			}
			if (this.VarType == VariableType.Double)
			{
				var minimum = this.ConvertValueToInvariantCulture(this.Min);
				var maximum = this.ConvertValueToInvariantCulture(this.Max);
				// NextDouble lies in [0, 1) and is scaled onto [Min, Max), then rounded to two
				// decimals. With Min 3 and Max 5, a draw of 0.5 gives 4.0, and a draw near 1 can
				// round up to exactly 5.
				randomValue = this.ConvertValueToInvariantCulture(random.NextDouble() * (maximum - minimum) + minimum);
			}

			this.Value = randomValue;
		}

		/// <summary>
		/// Convert value to integer ignoring cultures
		/// </summary>
		private int ConvertValueToIntInvariantCulture(object inputValue)
		{
			// Casting truncates toward zero after the two-decimal rounding, so "-2.7" becomes -2.
			return (int)this.ConvertValueToInvariantCulture(inputValue);
		}

		/// <summary>
		/// Convert value to double ignoring cultures
		/// </summary>
		private double ConvertValueToInvariantCulture(object inputValue)
		{
			try
			{
				IFormatProvider culture = System.Globalization.CultureInfo.InvariantCulture;
				// The invariant culture makes "2.5" parse the same on machines whose culture uses
				// a decimal comma. Null converts to 0, while empty or malformed text throws and
				// falls through to 0.0.
				return Math.Round(Convert.ToDouble(inputValue, culture), 2);
			}
			catch
			{

			}

			return 0.0;
		}

		/// <summary>
		/// Return a random string
		/// </summary>
		/// <param name="max"></param>
		/// <param name="random"></param>
		private string GetRandomString(object max, Random random)
		{
			int length = this.ConvertValueToIntInvariantCulture(max);
			string randomString = string.Empty;
			for (int x = 0; x < length; x++)
			{
				// Next(65, 122) returns codes 65 through 121: the letters 'A' to 'y' plus the six
				// punctuation marks between 'Z' and 'a'. A length of zero or less gives an empty
				// string.
				char c = Convert.ToChar(random.Next(65, 122));
				randomString += c.ToString();
			}

			return randomString;
		}
	}
}
