/*
 * Holds the Variable elements read from XML and builds a sample list of eight variables. Each
 * sample is configured through the string properties, so it is interpreted exactly as XML input
 * would be.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MQTTspBSimulator.Classes.XmlParser
{
	public class Variables
	{
		/// <summary> List of variables </summary>
		[XmlElement("Variable")]
		public List<Variable> VariablesList { get; set; }

		public static Variables CreateDefaultVariables()
		{
			var variableList = new List<Variable>()
			{
				new Variable()
				{
					// Traced through Variable: Name never varies and stays "City". PanelCurrent
					// has no initial value, so it starts at its Min of 3.0. TemperaturePort starts
					// at 10 and varies from 10 to 34.
					Name = "Name",
					TypeAsString = "string",
					VariationFlagAsString = "false",
					InitialValueAsString = "City"
				},
				new Variable()
				{
					Name = "State",
					TypeAsString = "boolean",
					VariationFlagAsString = "true"
				},
				new Variable()
				{
					Name = "Latitude",
					TypeAsString = "double",
					VariationFlagAsString = "true",
					MinAsString = "-5",
					MaxAsString = "2",
					InitialValueAsString = "0"

				},
				new Variable()
				{
					Name = "Longitude",
					TypeAsString = "double",
					VariationFlagAsString = "true",
					MinAsString = "40",
					MaxAsString = "43",
					InitialValueAsString = "0"

				},
				new Variable()
				{
					Name = "PanelPower",
					TypeAsString = "double",
					VariationFlagAsString = "true",
					MinAsString = "200",
					MaxAsString = "500",
					InitialValueAsString = "200"
				},
				new Variable()
				{
					Name = "PanelVoltage",
					TypeAsString = "double",
					VariationFlagAsString = "true",
					MinAsString = "12",
					MaxAsString = "24",
					InitialValueAsString = "0"
				},
				new Variable()
				{
					Name = "PanelCurrent",
					TypeAsString = "double",
					VariationFlagAsString = "true",
					MinAsString = "3",
					MaxAsString = "5"
				},
				new Variable()
				{
					Name = "TemperaturePort",
					TypeAsString = "integer",
					VariationFlagAsString = "true",
					MinAsString = "10",
					MaxAsString = "35"
				},
			};

			// Each call builds new Variable objects, so the default lists are never shared between
			// devices.
			return new Variables()
			{
				VariablesList = variableList
			};
		}
	}
}
