/*
 * Edits the variables that a .NET XML configuration file holds, and in custom mode the groups they
 * belong to, then writes them back into that same file. When the window loads, ParseConfigFile
 * reads the file line by line and turns section and add lines into NodeItem and VariableItem
 * objects. The rest of the text is kept in configFileText, with placeholders where the parsed
 * lines stood. The two grids edit those objects, and changing the selected group copies the
 * variables grid back into the group being left. OK rebuilds the removed lines from each item's
 * ToString, puts them in place of the placeholders and overwrites the file, so it depends on the
 * parse done at load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace MQTTspBSimulator
{
    public partial class DisplayDataStructEdit : Window
    {

        /// <summary>
        /// Rows of the variables grid: every variable of the file in default mode, or the variables
        /// of the first group after a custom load.
        /// </summary>
        private ObservableCollection<VariableItem> variables { get; set; }
        /// <summary>
        /// Groups parsed from the section lines of configSections; stays null in default mode,
        /// where the groups grid is hidden.
        /// </summary>
        private ObservableCollection<NodeItem> nodeIds { get; set; }
        /// <summary>
        /// The group whose variables the variables grid shows.
        /// </summary>
        private NodeItem shownNodeItem;

        /// <summary>
        /// Set to true only after the file has been written, so a caller can tell a saved edit from
        /// a cancel or a failure.
        /// </summary>
        public bool DialogOK { get; set; }
        /// <summary>
        /// Chooses how the file is read and written: groups with their own variable blocks
        /// (custom), or a single appSettings list (default).
        /// </summary>
        private bool IsCustomLoad;
        private string ConfigFilePath;
        /// <summary>
        /// The file that is actually read and overwritten. It is the given path in custom mode, or
        /// the executable's own configuration file otherwise.
        /// </summary>
        private string fileName;
        /// <summary>
        /// The file text without the lines that became items, holding the placeholders below. It is
        /// built by the parse and filled in by btn_Ok_Click.
        /// </summary>
        private string configFileText;
        /// <summary>
        /// Marks where the regenerated section lines go, inside configSections.
        /// </summary>
        private const string CONFIG_SECTION_PLACEHOLDER = "{REPLACE CONFIG SECTION}";
        /// <summary>
        /// Marks where the regenerated add lines go: the appSettings entries in default mode, or
        /// all group blocks in custom mode.
        /// </summary>
        private const string KEYVALUE_PLACEHOLDER = "{REPLACE KEY VALUE}";

        /// <summary>
        /// Parsing waits for Loaded, so the grids created by InitializeComponent exist when they
        /// are filled.
        /// </summary>
        public DisplayDataStructEdit(bool isCustomLoad, string configFilePath)
        {
            this.InitializeComponent();
            this.IsCustomLoad = isCustomLoad;
            this.ConfigFilePath = configFilePath;
            this.Loaded += DisplayDataStructEdit_Loaded;
        }

        private void DisplayDataStructEdit_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.dataGrid_Nodes.DataContext = this.nodeIds;
                this.dataGrid_Variables.DataContext = this.variables;
                this.fileName = this.ConfigFilePath;
                // Default mode is also used when custom mode has no path. The groups grid is
                // hidden, and the variables grid is moved to column 0 across four columns to take
                // its place.
                if (!IsCustomLoad || String.IsNullOrEmpty(ConfigFilePath))
                {
                    this.fileName = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;
                    this.dataGrid_Nodes.IsEnabled = false;
                    this.dataGrid_Nodes.Visibility = Visibility.Collapsed;
                    this.dataGrid_Variables.SetValue(Grid.ColumnProperty, 0);
                    this.dataGrid_Variables.SetValue(Grid.ColumnSpanProperty, 4);
                }
                List<NodeItem> nodes;
                // The parse fills configFileText as a side effect, and btn_Ok_Click later relies
                // on it.
                this.variables = this.ParseConfigFile(out nodes);

                if (nodes != null)
                {
                    nodeIds = new ObservableCollection<NodeItem>(nodes);
                }
                if (this.variables != null)
                {
                    this.dataGrid_Variables.ItemsSource = this.variables;
                }
                if (this.nodeIds != null)
                {
                    this.dataGrid_Nodes.ItemsSource = this.nodeIds;
                }
                // Only a warning: the file may sit where writing needs elevated rights, and the
                // dialog still opens either way.
                if (!IsRunningAsAdministrator())
                {
                    MessageBox.Show("You may need Administrator Rights to override the file content.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception)
            { }
        }

        private void dataGrid_Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // The removed item is the group being left, so its Variables get whatever rows the
            // grid held, including rows added or deleted there.
            var removedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            if (removedItem != null && removedItem is NodeItem)
            {
                NodeItem nodeItem = (NodeItem)removedItem;
                if (nodeItem != null)
                {
                    // A group that is not yet valid, such as a new one, receives the grid's
                    // contents too, so the first variables typed for it are kept.
                    nodeItem.Variables = (this.dataGrid_Variables.ItemsSource as ObservableCollection<VariableItem>).ToList();
                }
            }

            var item = this.dataGrid_Nodes.SelectedItem;
            if (item == null || !(item is NodeItem))
            {
                return;
            }
            var selecteditem = (NodeItem)item;
            // A new group without variables is shown too, with an empty grid to type them in.
            if (selecteditem == null)
            {
                return;
            }
            // The grid gets a new collection holding the same VariableItem objects. Edits to a
            // row's fields reach the group at once, but added or deleted rows reach it only when
            // the group is left or OK is pressed.
            this.dataGrid_Variables.ItemsSource = new ObservableCollection<VariableItem>(selecteditem.Variables);
            this.shownNodeItem = selecteditem;

        }

        /// <summary>
        /// DialogOK is left unchanged, so a caller that never got a successful save still sees
        /// false.
        /// </summary>
        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (nodeIds != null)
            {
                this.nodeIds.Clear();
            }
            if (variables != null)
            {
                this.variables.Clear();
            }

            this.Close();
        }

        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("The Configuration File will be overwritten and the application restarted." + Environment.NewLine + "Press Ok to continue",
                    "Info", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                {
                    this.DialogOK = false;
                    this.Close();
                    return;
                }

                // The collections are read back from the grids, because the variables grid may
                // show a group's copy rather than this.variables.
                nodeIds = this.dataGrid_Nodes.ItemsSource as ObservableCollection<NodeItem>;

                variables = this.dataGrid_Variables.ItemsSource as ObservableCollection<VariableItem>;
                List<NodeItem> nodeItems = nodeIds?.ToList();
                List<VariableItem> variableItems = variables?.ToList();

                // In custom mode, every group is rebuilt from its stored Variables, after the edits
                // showing in the variables grid are copied to the group they belong to. Invalid
                // groups and unnamed variables are dropped.
                if (IsCustomLoad && nodeItems != null && nodeItems.Count > 0)
                {
                    if (shownNodeItem != null && variableItems != null)
                    {
                        // Leaving a group is the only other thing that saves the grid into a
                        // group, so the group still on screen is saved here.
                        shownNodeItem.Variables = variableItems;
                    }
                    /*All group variables need to be saved here prior to save*/
                    string configSectionString = "";
                    string keyValueField = "";
                    // For a group named General with two devices and one variable, this adds one
                    // section line to configSectionString. It also adds "<General>", then the
                    // NumberOfDevices add line, the variable's add line and "</General>" to
                    // keyValueField.
                    foreach (var nodeItem in nodeItems)
                    {
                        if (!nodeItem.IsValid()) continue;
                        configSectionString += nodeItem.ToString() + "\n";
                        keyValueField += "<" + nodeItem.Name + ">\n";
                        keyValueField += String.Format("\t\t<add key=\"NumberOfDevices\" value=\"{0}\" />\n", nodeItem.NumberOfDevices);
                        foreach (var variable in nodeItem.Variables)
                        {
                            if (!variable.IsValid()) continue;
                            keyValueField += variable.ToString() + "\n";
                        }
                        keyValueField += "</" + nodeItem.Name + ">\n";

                    }
                    // If the file had no configSections or appSettings block, the placeholders
                    // were never inserted and these Replace calls change nothing.
                    configFileText = configFileText.Replace(CONFIG_SECTION_PLACEHOLDER, configSectionString);
                    configFileText = configFileText.Replace(KEYVALUE_PLACEHOLDER, keyValueField);
                }
                else
                {
                    // In default mode, the placeholder is replaced by the variables, or removed when
                    // none are left.
                    if(variableItems.Count() > 0)
                    {
                        // Each variable becomes one add line from VariableItem.ToString, in grid
                        // order.
                        string keyValue = "";
                        foreach (var item in variableItems)
                        {
                            keyValue += item.ToString() + "\n";
                        }
                        configFileText = configFileText.Replace(KEYVALUE_PLACEHOLDER, keyValue);
                    }
                    else
                    {
                        configFileText = configFileText.Replace(KEYVALUE_PLACEHOLDER, "");
                    }
                    
                }

                // The text is split on '\n' because the parse joined every kept line with '\n'.
                var configFileLines = configFileText?.Split('\n');
                if (configFileLines == null || configFileLines.Length < 1)
                {
                    return;
                }

                // This StreamWriter constructor replaces any existing content of the file.
                using (StreamWriter tw = new StreamWriter(fileName))
                {
                    foreach (var line in configFileLines)
                    {
                        // Empty pieces are skipped, so the file is written with no blank lines,
                        // each line ending in the platform newline.
                        if (String.IsNullOrEmpty(line)) continue;
                        tw.WriteLine(line);
                    }
                }
                this.DialogOK = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The window closes after a failure too, once the error has been shown, with DialogOK
            // still false.
            this.Close();
        }

        private bool IsRunningAsAdministrator()
        {
            bool isAdmin = false;

            // The identity is disposed once the Administrator role has been checked.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            return isAdmin;
        }

        /// <summary>
        /// Both parsers return null after showing an error, and set nodeIds themselves.
        /// </summary>
        private ObservableCollection<VariableItem> ParseConfigFile(out List<NodeItem> nodeIds)
        {
            if (IsCustomLoad)
            {
                return this.ParseCustomConfigFile(out nodeIds);
            }
            return this.ParseDefaultConfigFile(out nodeIds);
        }

        /// <summary>
        /// Returns a NodeItem holding only the section's name, or null for an empty line or a
        /// section without name=. NumberOfDevices stays 0 until ParseKeyValuePair finds it in the
        /// group's block.
        /// </summary>
        private NodeItem ParseConfigurationSection(string line)
        {
            {
                NodeItem item = new NodeItem();
                line = line.Trim();
                if (String.IsNullOrEmpty(line))
                {
                    return null;
                }

                //	<section name="General" type="System.Configuration.AppSettingsSection" restartOnExternalChanges="true" requirePermission="true" />
                string SECTION_TAG = "<section ";
                // This assumes the line starts with "<section " and ends with "/>", with or without
                // a space before it.
                line = line.Substring(SECTION_TAG.Length);
                // The "- 1" also drops the character just before "/>", which is the space or the
                // closing quote of the last attribute.
                line = line.Substring(0, line.LastIndexOf("/>") - 1);
                // Attributes are split at spaces. A repeated space only adds an empty entry, which
                // matches no attribute.
                line = line.Replace(" ", "|");
                var items = line.Split('|');
                foreach (var attribute in items)
                {
                    if (
                        attribute.StartsWith("name=", StringComparison.InvariantCultureIgnoreCase)
                    )
                    {
                        var attributeValue = attribute.Substring("name=".Length);
                        attributeValue = attributeValue.Trim('"');
                        item.Name = attributeValue;
                        // The first name= attribute decides, and any attribute after it is
                        // ignored.
                        return item;
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Turns one add line into a VariableItem, or returns null for an empty line, a line that
        /// is not an add line, a group's NumberOfDevices entry or any exception.
        /// </summary>
        private VariableItem ParseKeyValuePair(string line, NodeItem group)
        {
            try
            {
                VariableItem item = new VariableItem();
                line = line.Trim();
                if (String.IsNullOrEmpty(line))
                {
                    return null;
                }
                // Only add elements are variables, so tags such as the group's opening and closing
                // elements give null.
                if(!line.StartsWith("<add")) 
                {
                    return null;
                }

                int endIndex = 0;
                string KEY_VALUE_START_TAG = "<add ";
                line = line.Substring(KEY_VALUE_START_TAG.Length);
                endIndex = line.LastIndexOf(" />");
                if(endIndex >= 0)
                line = line.Substring(0, endIndex - 1);
                line = line.Replace(" ", "|");
                var items = line.Split('|');
                foreach (var attribute in items)
                {
                    if (
                    attribute.StartsWith("key=", StringComparison.InvariantCultureIgnoreCase)
                    )
                    {
                        var attributeValue = attribute.Substring("key=".Length);
                        attributeValue = attributeValue.Trim('"');
                        item.Name = attributeValue;
                    }
                    else if (attribute.StartsWith("value=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var attributeValue = attribute.Substring("value=".Length);
                        attributeValue = attributeValue.Trim('"');
                        // Name is still null here when value= comes before key=.
                        if (string.Equals(item.Name, "NumberOfDevices", StringComparison.InvariantCultureIgnoreCase) && group != null)
                        {
                            var number = 0;
                            int.TryParse(attributeValue, out number);
                            // A missing, zero, negative or unparsable count becomes 1, so a group
                            // whose block has this key passes the NumberOfDevices check in
                            // NodeItem.IsValid.
                            group.NumberOfDevices = number > 0 ? number : 1;
                            return null;
                        }
                        // When the tag ended in "/>" without a space before it, the cut above did
                        // not happen, so "/>" is removed here.
                        endIndex = attributeValue.LastIndexOf("/>");
                        if (endIndex >= 0)
                        {
                            attributeValue = attributeValue.Substring(0, endIndex);
                        }
                        // The value holds ';'-separated fields such as
                        // Type=float;Sampling=constant;range=50;90;defaultValue=65, where a field
                        // with no name after range= is the range's second number.
                        var valueFields = attributeValue.Split(';');
                        // Splitting the example gives Type=float, Sampling=constant, range=50, 90
                        // and defaultValue=65. The bare 90 is appended to Range, which becomes
                        // "50;90".
                        foreach (var valueField in valueFields)
                        {
                            if (valueField.StartsWith("Type=", StringComparison.InvariantCultureIgnoreCase))
                            {
                                attributeValue = valueField.Substring("Type=".Length);
                                item.Type = attributeValue;
                            }
                            else if (
                                valueField.StartsWith("Sampling=", StringComparison.InvariantCultureIgnoreCase)
                            )
                            {
                                attributeValue = valueField.Substring("Sampling=".Length);
                                attributeValue = attributeValue.Trim('"');
                                item.Sampling = attributeValue;
                            }
                            else if (
                                valueField.StartsWith("range=", StringComparison.InvariantCultureIgnoreCase)
                            )
                            {
                                attributeValue = valueField.Substring("range=".Length);
                                attributeValue = attributeValue.Trim('"');
                                item.Range = attributeValue;
                            }
                            else if (
                                valueField.StartsWith("defaultValue=", StringComparison.InvariantCultureIgnoreCase)
                            )
                            {
                                attributeValue = valueField.Substring("defaultValue=".Length);
                                attributeValue = attributeValue.Trim('"');
                                item.DefaultValue = attributeValue;
                            }
                            else if (item.Range != null && item.DefaultValue == null)
                            {
                                item.Range += ";" + valueField;
                            }
                        }
                    }
                }
                return item;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Expects the opening configSections tag, the group section lines, and the closing
        /// configSections tag on their own lines. Everything after the line that follows the
        /// closing tag is replaced on save by the placeholder and a closing configuration tag.
        /// </summary>
        private ObservableCollection<VariableItem> ParseCustomConfigFile(out List<NodeItem> nodeIds)
        {
            nodeIds = new List<NodeItem>();
            try
            {
                List<VariableItem> variableList = new List<VariableItem>();
                configFileText = "";
                string nodeValuesString = "";
                bool afterAppSettings = false;
                bool configSectionFound = false;
                bool placeholderAdded = false;
                using (StreamReader reader = File.OpenText(fileName))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (String.IsNullOrEmpty(line)) continue;
                        if (afterAppSettings)
                        {
                            nodeValuesString += line + "\n";
                        }
                        else if (line.Contains("configSections"))
                        {
                            // The second line containing configSections is the closing tag. The
                            // placeholder goes just before it, where the parsed section lines
                            // were.
                            if (configSectionFound && !placeholderAdded)
                            {
                                placeholderAdded = true;
                                configFileText += CONFIG_SECTION_PLACEHOLDER + "\n";
                            }
                            configFileText += line + "\n";
                            configSectionFound = true;
                        }
                        else if (configSectionFound && !placeholderAdded)
                        {
                            // Section lines are removed from the kept text and only remembered as
                            // groups, to be rebuilt on save.
                            var item = ParseConfigurationSection(line);
                            // NodeItem overrides no Equals, so Contains compares references and
                            // each parsed section is added.
                            if (item != null && !nodeIds.Contains(item))
                            {
                                nodeIds.Add(item);
                            }

                        }
                        else if (configSectionFound && placeholderAdded)
                        {
                            // The first line after configSections stands in for the rest of the
                            // file. From here every line goes only to nodeValuesString, and the
                            // kept text ends with the key-value placeholder and the closing
                            // configuration tag.
                            nodeValuesString += line + "\n";
                            configFileText += KEYVALUE_PLACEHOLDER + "\n";
                            configFileText += "</configuration>";
                            afterAppSettings = true;
                        }
                        else
                        {
                            configFileText += line + "\n";
                        }
                    }

                    // detected means the group's opening tag was seen, and secondRun means its
                    // closing tag was seen, so the lines in between are that group's entries.
                    bool detected = false;
                    bool secondRun = false;
                    var lines = nodeValuesString.Split('\n');
                    // For a group named General, the scan starts at the top each time. The
                    // "<General>" line sets detected, each add line is parsed into the group,
                    // "</General>" sets secondRun, and the line after it ends the scan.
                    foreach (var node in nodeIds)
                    {
                        foreach (var nodeLine in lines)
                        {
                            if (nodeLine.Contains("<" + node.Name + ">") || nodeLine.Contains("</" + node.Name + ">"))
                            {
                                if (detected && !secondRun)
                                {
                                    secondRun = true;
                                }
                                detected = true;
                                continue;
                            }
                            else if (detected)
                            {
                                if (secondRun)
                                {
                                    break;
                                }
                            }

                            if (detected && !secondRun)
                            {
                                var nodeVariables = node.Variables;
                                if (nodeVariables == null)
                                    nodeVariables = new List<VariableItem>();
                                var item = ParseKeyValuePair(nodeLine, node);
                                // VariableItem overrides no Equals either, so a repeated key in
                                // one block is still added.
                                if (item != null && !nodeVariables.Contains(item))
                                {
                                    nodeVariables.Add(item);
                                }
                                node.Variables = nodeVariables;
                            }
                        }
                        detected = false;
                        secondRun = false;
                    }
                }

                var variables = new List<VariableItem>();
                // The first group is shown when the window opens, and shownNodeItem is set so that
                // OK saves the grid back into it.
                if (nodeIds != null && nodeIds.Count > 0 && nodeIds[0].Variables != null)
                {
                    variables = nodeIds[0].Variables;
                    shownNodeItem = nodeIds[0];
                    dataGrid_Nodes.SelectedIndex = 0;
                }
                return new ObservableCollection<VariableItem>(variables);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to Parse Config File", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return null;
        }

        /// <summary>
        /// Add lines between the opening and closing appSettings tags become variables and are
        /// taken out of the kept text. Every other non-empty line is kept in order.
        /// </summary>
        private ObservableCollection<VariableItem> ParseDefaultConfigFile(out List<NodeItem> nodeIds)
        {
            nodeIds = null;
            try
            {
                var variableList = new List<VariableItem>();
                configFileText = "";
                bool afterAppSettings = false;
                bool placeholderAdded = false;
                using (StreamReader reader = File.OpenText(fileName))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (String.IsNullOrEmpty(line)) continue;
                        if (line.Contains("appSettings"))
                        {
                            // The second line containing appSettings is the closing tag, and the
                            // placeholder goes just before it.
                            if (afterAppSettings && !placeholderAdded)
                            {
                                placeholderAdded = true;
                                configFileText += KEYVALUE_PLACEHOLDER + "\n";
                            }
                            if (!String.IsNullOrEmpty(line))
                            {
                                configFileText += line + "\n";
                            }
                            afterAppSettings = true;
                        }
                        else if (afterAppSettings && !placeholderAdded)
                        {
                            {
                                // No group is passed here, so the parse keeps NumberOfDevices as a
                                // variable.
                                var item = ParseKeyValuePair(line, null);
                                if (item != null && !variableList.Contains(item))
                                {
                                    variableList.Add(item);
                                }
                            }
                        }
                        else if (!String.IsNullOrEmpty(line))
                        {
                            configFileText += line + "\n";
                        }
                    }
                }
                return new ObservableCollection<VariableItem>(variableList);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to Parse Config File", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return null;
        }
    }

    /// <summary>
    /// One group: a configSections section line plus an element of the same name that holds
    /// NumberOfDevices and the group's variable add lines.
    /// </summary>
    class NodeItem
    {
        public NodeItem()
        {
            this.Variables = new List<VariableItem>();
        }
        public List<VariableItem> Variables { get; set; }
        public int NumberOfDevices { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A group with no name, no device count of at least 1, or no variables is left out of the
        /// saved file, and so are its variables.
        /// </summary>
        public bool IsValid()
        {
            if (String.IsNullOrEmpty(this.Name))
            {
                return false;
            }
            if (this.NumberOfDevices < 1)
            {
                return false;
            }
            if (this.Variables == null || this.Variables.Count < 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the section line that ParseConfigurationSection reads back, always typed as
        /// AppSettingsSection.
        /// </summary>
        public override string ToString()
        {
            string basecode = "\t\t\t<section name=\"";
            basecode += this.Name;
            basecode += "\" type=\"System.Configuration.AppSettingsSection\" />";

            return basecode;
        }
    }
    /// <summary>
    /// One variable, written as an add element whose value packs type, sampling, range and default
    /// value, separated by ';'.
    /// </summary>
    class VariableItem
    {

        public VariableItem(string name, string type, string range, string sampling, string defaultValue)
        {
            this.Name = name;
            this.Type = type;
            this.Range = range;
            this.Sampling = sampling;
            this.DefaultValue = defaultValue;
            this.EnumType = FromStringToTypeEnum(type);
        }

        public VariableItem()
        {
        }

        /// <summary>
        /// Type is written as it was given, such as float, or as "string" when none was. Sampling
        /// is written from its enum, so any sampling other than "variable" is saved as "constant".
        /// </summary>
        public override string ToString()
        {
            //<add key="Reactor_Temp" value="Type=float;Sampling=constant;range=50;90;defaultValue=65" />

            string basecode = "\t\t";
            // For Name Reactor_Temp, Type float, Sampling constant, Range 50;90 and DefaultValue
            // 65, this builds the line in the comment above. A null Range or DefaultValue leaves
            // that field empty, as in range=;.
            basecode += "<add key=\"" + this.Name + "\" ";
            basecode += "value=\"";
            basecode += "Type=" + (this.Type ?? FromTypeEnumToString(this.EnumType)) + ";";
            basecode += "Sampling=" + FromSamplingEnumToString(this.SamplingEnum) + ";";
            basecode += "range=" + this.Range + ";";
            basecode += "defaultValue=" + this.DefaultValue + "\"";
            basecode += " />";
            return basecode;
        }

        /// <summary>
        /// Only a name is needed. Type, range and default value may be empty.
        /// </summary>
        public bool IsValid()
        {
            if (String.IsNullOrEmpty(this.Name))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only int and double are told apart, so a type such as float maps to String. The Type
        /// text itself is still what ToString writes.
        /// </summary>
        private TypeEnum FromStringToTypeEnum(string type)
        {
            if (type.Equals("int", StringComparison.InvariantCultureIgnoreCase))
            {
                return TypeEnum.Int;
            }
            if (type.Equals("double", StringComparison.InvariantCultureIgnoreCase))
            {
                return TypeEnum.Double;
            }
            return TypeEnum.String;
        }

        private string FromTypeEnumToString(TypeEnum typeEnum)
        {
            switch (typeEnum)
            {
                case TypeEnum.Double:
                    {
                        return "double";
                    }
                case TypeEnum.Int:
                    {
                        return "int";
                    }
                case TypeEnum.String:
                    {
                        return "string";
                    }
            }
            return "string";
        }

        /// <summary>
        /// Any value other than variable, in any case, maps to Constant.
        /// </summary>
        private SamplingEnum FromStringToSamplingEnum(string sampling)
        {
            if (sampling.Equals("variable", StringComparison.InvariantCultureIgnoreCase))
            {
                return SamplingEnum.Variable;
            }
            return SamplingEnum.Constant;
        }

        private string FromSamplingEnumToString(SamplingEnum samplingEnum)
        {
            switch (samplingEnum)
            {
                case SamplingEnum.Variable:
                    {
                        return "variable";
                    }
                case SamplingEnum.Constant:
                    {
                        return "constant";
                    }
            }
            return "constant";
        }

        public string Name { get; set; }
        private string type;
        public string Type
        {
            get
            {
                return this.type;
            }
            // Setting Type also updates EnumType, which ToString writes only when no Type was set.
            set
            {
                this.type = value;
                this.EnumType = FromStringToTypeEnum(this.type);
            }
        }

        private string sampling;
        public string Sampling
        {
            get
            {
                return this.sampling;
            }
            // SamplingEnum follows every set, and ToString writes the enum rather than this text.
            set
            {
                this.sampling = value;
                this.SamplingEnum = FromStringToSamplingEnum(this.sampling);
            }
        }
        public string Range { get; set; }
        public string DefaultValue { get; set; }

        public TypeEnum EnumType { get; set; }
        public SamplingEnum SamplingEnum { get; set; }
    }
}
