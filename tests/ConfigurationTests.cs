/*
 * Tests for the simulator's XML configuration and its variables. Tests that touch disk each take a
 * GUID-named temporary copy of the shipped config file, so none of them edits the shipped file.
 * Some load it through SimulationHelper and the rest through
 * SimulationHelper.ParseXmlConfigurationFile, and after saving they check the result by parsing
 * the file again. The two settings-folder tests first call ProductPaths.PreparePaths so that the
 * common settings folder exists. The variable tests build Variable objects from text, as the file
 * gives them, and check type parsing, range clamping, simulation and write-back.
 */
using System;
using System.IO;
using System.Linq;
using MQTTspBSimulator.Classes;
using MQTTspBSimulator.Classes.XmlParser;
using T.Library;
using Xunit;

namespace MQTTspBSimulator.Tests
{
    public class ConfigurationTests
    {
        private static string CopyOfShippedFile()
        {
            string file = Path.Combine(Path.GetTempPath(), $"MQTTspBSimulator_{Guid.NewGuid()}.config.xml");
            // This path is built by plain concatenation, which works because
            // AppContext.BaseDirectory ends with a directory separator on .NET; File.Copy throws
            // if the shipped file was not copied beside the test assembly.
            File.Copy(AppContext.BaseDirectory + "MQTTspBSimulator.config.xml", file);
            return file;
        }

        [Fact]
        public void ShippedFileLoadsAndEditedSettingsAreSavedAndReadBack()
        {
            string file = CopyOfShippedFile();
            var helper = new SimulationHelper(new Random(1), file);

            SimulatorConfigFile config = helper.SimulatorConfig;
            Assert.Equal("127.0.0.1", config.GetBrokerUrl());
            Assert.Equal(1883, config.GetBrokerPort());
            Assert.Equal("GroupID", config.GetGroupID().Name);
            Assert.Equal(1, config.GetNumberOfNodes());
            var variables = config.GetNodeAtIndex(0).GetDeviceIdAtIndex(0).GetVariables();
            Assert.Equal(new[] { VariableType.String, VariableType.Boolean, VariableType.Double, VariableType.Integer },
                         variables.Select(v => v.VarType));

            // All four flags are passed as true, so this test shows that each one is saved but not
            // which argument maps to which setting.
            helper.SaveXmlConfigurationFile("broker.local", 1884, "user", "secret", true, true, true, true);

            // The settings are read back through the static parser, so the checks see what reached
            // the file and not the helper's in-memory copy.
            SimulatorConfigFile saved = SimulationHelper.ParseXmlConfigurationFile(file);
            Assert.Equal("broker.local", saved.GetBrokerUrl());
            Assert.Equal(1884, saved.GetBrokerPort());
            Assert.Equal("user", saved.GetUserName());
            Assert.Equal("secret", saved.GetPassword());
            Assert.True(saved.GetIsMinimized());
            Assert.True(saved.GetSendDataOnStartup());
            Assert.True(saved.GetConnectOnStartup());
            Assert.True(saved.GetBlockConfigurationFields());
            var savedVariables = saved.GetNodeAtIndex(0).GetDeviceIdAtIndex(0).GetVariables();
            // The variables are compared as tuples of their text forms and variation flag. Saving
            // therefore has to give back every variable's name, type, flag, range and initial
            // value, unchanged and in the same order.
            Assert.Equal(variables.Select(v => (v.Name, v.TypeAsString, v.VariationFlag, v.MinAsString, v.MaxAsString, v.InitialValueAsString)),
                         savedVariables.Select(v => (v.Name, v.TypeAsString, v.VariationFlag, v.MinAsString, v.MaxAsString, v.InitialValueAsString)));
            File.Delete(file);
        }

        [Fact]
        public void WithoutAFilePathTheConfigurationIsSavedToTheDefaultFile()
        {
            ProductPaths.PreparePaths(ProductInfo.ProductName, ProductInfo.FullVersionOutput);
            string file = CopyOfShippedFile();
            SimulatorConfigFile config = SimulationHelper.ParseXmlConfigurationFile(file);
            File.Delete(file);
            // With ConfigurationFile cleared, the save below is expected to write to the default
            // file under ProductPaths.ToolsSettings, and the assert reads it back from there.
            config.ConfigurationFile = null;
            config.ConnectionParameters.BrokerUrl = "saved.local";

            config.SaveXmlConfigurationFile();

            string defaultFile = ProductPaths.ToolsSettings + "MQTTspBSimulator.config.xml";
            // The ?. makes a null parse result fail the equality check instead of throwing
            // NullReferenceException.
            Assert.Equal("saved.local", SimulationHelper.ParseXmlConfigurationFile(defaultFile)?.GetBrokerUrl());
            File.Delete(defaultFile);
        }

        [Fact]
        public void MissingFileLeavesNoConfiguration()
        {
            // A fresh GUID path does not exist, and the helper is expected to leave
            // SimulatorConfig null rather than throw.
            var helper = new SimulationHelper(new Random(1), Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml"));

            Assert.Null(helper.SimulatorConfig);
        }

        [Fact]
        public void CancelledEditIsRestoredFromTheTemporaryFile()
        {
            ProductPaths.PreparePaths(ProductInfo.ProductName, ProductInfo.FullVersionOutput);
            string file = CopyOfShippedFile();
            SimulatorConfigFile config = SimulationHelper.ParseXmlConfigurationFile(file);

            // The snapshot goes to TEMP_XML_PATH before the rename, so parsing it afterwards must
            // still give the shipped name "NodeID1"; the rename must not reach the file.
            config.SaveTemporaryXmlConfigurationFile();
            config.GetNodeAtIndex(0).Name = "Renamed";
            SimulatorConfigFile restored = SimulationHelper.ParseXmlConfigurationFile(SimulatorConfigFile.TEMP_XML_PATH);
            restored.DeleteTemporaryXmlConfigurationFile();

            Assert.Equal("NodeID1", restored.GetNodeAtIndex(0).Name);
            // The deletion on the restored object is expected to remove the shared temporary file
            // itself.
            Assert.False(File.Exists(SimulatorConfigFile.TEMP_XML_PATH));
            File.Delete(file);
        }

        [Fact]
        public void MissingGroupFallsBackToDefaultGroupButCountsNoNodes()
        {
            // Only PayloadSettings is set. The test expects GetGroupID to fall back to a group
            // named "GroupID", but GetNumberOfNodes to report 0, so the fallback group brings no
            // nodes with it.
            var config = new SimulatorConfigFile() { PayloadSettings = new PayloadSettings() };

            Assert.Equal("GroupID", config.GetGroupID().Name);
            Assert.Equal(0, config.GetNumberOfNodes());
        }
    }

    public class VariableTests
    {
        [Fact]
        public void TypeTextIsReadInAnyCaseAndEmptyMeansString()
        {
            // "INTEGER" and "Boolean" are both recognised, so the type text is matched without
            // regard to case.
            Assert.Equal(typeof(int), new Variable() { TypeAsString = "INTEGER" }.Type);
            Assert.Equal(VariableType.Boolean, new Variable() { TypeAsString = "Boolean" }.VarType);
            var empty = new Variable() { TypeAsString = "double" };
            // Clearing the text after "double" is expected to reset the type to String and to read
            // back as lower-case "string", not as "".
            empty.TypeAsString = "";
            Assert.Equal(VariableType.String, empty.VarType);
            Assert.Equal("string", empty.TypeAsString);
        }

        [Fact]
        public void InitialValueOutsideRangeIsReplacedByMin()
        {
            // An out-of-range start value is replaced by the minimum even when it lies above the
            // maximum. Range 12..24 with 0 gives 12, range 3..5 with 9 gives 3.0, and 4.5 inside
            // 3..5 is kept.
            Assert.Equal(12, new Variable() { TypeAsString = "integer", MinAsString = "12", MaxAsString = "24", InitialValueAsString = "0" }.InitialValue);
            Assert.Equal(3.0, new Variable() { TypeAsString = "double", MinAsString = "3", MaxAsString = "5", InitialValueAsString = "9" }.InitialValue);
            Assert.Equal(4.5, new Variable() { TypeAsString = "double", MinAsString = "3", MaxAsString = "5", InitialValueAsString = "4.5" }.InitialValue);
        }

        [Fact]
        public void SimulatedValuesStayWithinRange()
        {
            var random = new Random(7);
            var integer = new Variable() { TypeAsString = "integer", VariationFlagAsString = "true", MinAsString = "10", MaxAsString = "35" };
            // Both "true" and "True" turn variation on. For the string variable, MaxAsString "6"
            // is checked as the exact length of each generated text.
            var real = new Variable() { TypeAsString = "double", VariationFlagAsString = "True", MinAsString = "-5", MaxAsString = "2" };
            var boolean = new Variable() { TypeAsString = "boolean", VariationFlagAsString = "true" };
            var text = new Variable() { TypeAsString = "string", VariationFlagAsString = "true", MaxAsString = "6" };

            // With seed 7, the 50 draws are the same on every run; Assert.InRange includes both
            // bounds, so values equal to 10, 35, -5 or 2 pass.
            for (int i = 0; i < 50; i++)
            {
                integer.SimulateNewValue(random);
                Assert.InRange((int)integer.Value, 10, 35);
                real.SimulateNewValue(random);
                Assert.InRange((double)real.Value, -5.0, 2.0);
                boolean.SimulateNewValue(random);
                Assert.IsType<bool>(boolean.Value);
                text.SimulateNewValue(random);
                Assert.Equal(6, ((string)text.Value).Length);
            }
        }

        [Fact]
        public void EditedVariableIsWrittenBackWithItsTypeAndRange()
        {
            // The arguments are name, type, range as "min;max", sampling and default value. The
            // expected line keeps the range's inner semicolon inside the semicolon-separated
            // value, and Trim lets ToString add surrounding whitespace.
            var item = new VariableItem("Reactor_Temp", "float", "50;90", "constant", "65");

            Assert.Equal("<add key=\"Reactor_Temp\" value=\"Type=float;Sampling=constant;range=50;90;defaultValue=65\" />", item.ToString().Trim());
        }

        [Fact]
        public void WithoutVariationTheInitialValueIsKept()
        {
            // With variation off, SimulateNewValue is expected to keep the initial value 42, even
            // though 0..100 would allow other values.
            var variable = new Variable() { TypeAsString = "integer", VariationFlagAsString = "false", MinAsString = "0", MaxAsString = "100", InitialValueAsString = "42" };

            variable.SimulateNewValue(new Random(1));

            Assert.False(variable.VariationFlag);
            Assert.Equal(42, variable.Value);
        }
    }
}
