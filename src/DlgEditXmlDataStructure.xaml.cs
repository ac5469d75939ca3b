/*
 * Edits the node, device and variable hierarchy of a configuration's group through three linked
 * lists, each bound to an ObservableCollection with its own selected index. Selecting a node
 * rebuilds the device collection through UpdateVisuals, and selecting a device rebuilds the
 * variables collection. Each collection setter writes its contents back into groupID at the
 * currently selected node and device, so edits reach the group as they happen. For the same
 * reason, every add, remove and rename replaces the whole collection through its property. OK
 * assigns the edited group to the payload settings, while Cancel closes without that assignment.
 */
using MQTTspBSimulator.Classes.XmlParser;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;

namespace MQTTspBSimulator
{
    public partial class DlgEditXmlDataStructure : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned in the constructor and only privately settable; OK writes the edited group into
        /// its PayloadSettings.
        /// </summary>
        public SimulatorConfigFile SimulatorConfigFile { get; private set; } = null;
        
        /// <summary>
        /// Numbering for names made by the add buttons. The constructor sets both to count + 1 only
        /// when the first node has at least one device; otherwise both stay 1. Example: 3 nodes,
        /// the first with 2 devices, gives next names NodeID4 and DeviceID3.
        /// </summary>
        private int lastNodeIdSeed = 1;
        private int lastDeviceIdSeed = 1;

        /// <summary>
        /// Group taken from the configuration in the constructor; the setters write into it and OK
        /// hands it back. When it is null, all three collections stay unset.
        /// </summary>
        private GroupID groupID;
  
        private ObservableCollection<NodeID> nodeIdsItemSource;
        /// <summary>
        /// Replacing the node collection rewrites groupID's NodeIDs from it, but only once a device
        /// collection exists, so the constructor's first assignment leaves the group untouched. It
        /// also notifies NumberOfNodeIDs, whose getter reads this collection's Count.
        /// </summary>
        public ObservableCollection<NodeID> NodeIdsItemSource
        {
            get { return nodeIdsItemSource; }

            set
            {
                if (nodeIdsItemSource == value) { return; }

                nodeIdsItemSource = value;

                if (groupID != null && deviceIdsItemSource != null)
                {
                    groupID.NodeIDs = new NodeIDs() { NodeIDsList = nodeIdsItemSource.ToList() };
                }

                NotifyPropertyChanged("NodeIdsItemSource");
                NotifyPropertyChanged("NumberOfNodeIDs");
            }
        }

        private ObservableCollection<DeviceID> deviceIdsItemSource;

        /// <summary>
        /// Writes the devices into the node at NodeIdsSelectedIndex of groupID's own node list, so
        /// that list must have the same order as NodeIdsItemSource.
        /// </summary>
        public ObservableCollection<DeviceID> DeviceIdsItemSource
        {
            get { return deviceIdsItemSource; }

            set
            {
                if (deviceIdsItemSource == value) { return; }

                deviceIdsItemSource = value;

                // With no node selected, as after removing the last one, there is no node to write
                // to. A node or device read without its DeviceIDs or Variables element gets one.
                if (groupID != null && deviceIdsItemSource != null && NodeIdsSelectedIndex >= 0)
                {
                    groupID.GetNodeIdList()[NodeIdsSelectedIndex].DeviceIDs = new DeviceIDs() { DeviceIDsList = deviceIdsItemSource.ToList() };
                }

                NotifyPropertyChanged("DeviceIdsItemSource");
            }
        }

        private ObservableCollection<Variable> variablesItemSource;
        public ObservableCollection<Variable> VariablesItemSource
        {
            get { return variablesItemSource; }

            set
            {
                if (variablesItemSource == value) { return; }

                variablesItemSource = value;

                // Needs both a node and a device selected. The variables replace those of the
                // device at deviceIdsSelectedIndex under the selected node in groupID.
                if (groupID != null && variablesItemSource != null && NodeIdsSelectedIndex >= 0 && deviceIdsSelectedIndex >= 0)
                {
                    groupID.GetNodeIdList()[NodeIdsSelectedIndex].DeviceIDs.DeviceIDsList[deviceIdsSelectedIndex].DeviceVariables = new Variables() { VariablesList = variablesItemSource.ToList() };
                }

                NotifyPropertyChanged("VariablesItemSource");
            }
        }

        private enum eSelectedCollectionType { NodeIds, DeviceIds, Variables }
        /// <summary>
        /// Rebuilds the next level down after a selection change and selects its first item, which
        /// cascades. A node selection sets DeviceIdsSelectedIndex to 0, and that setter calls back
        /// here to load the device's variables. The Variables case has no branch.
        /// </summary>
        private void UpdateVisuals(eSelectedCollectionType selectedCollectionType)
        {
            try
            {
                if(selectedCollectionType == eSelectedCollectionType.NodeIds)
                {
                    if (NodeIdsSelectedIndex < 0) { return; }
                    if (NodeIdsItemSource == null) { return; }

                    var selectedNodeID = NodeIdsItemSource[NodeIdsSelectedIndex];
                    // Assigning through the property also writes this device list back into the
                    // selected node.
                    DeviceIdsItemSource = new ObservableCollection<DeviceID>(selectedNodeID.GetDeviceIdList());

                    if(DeviceIdsItemSource.Count > 0)
                    {
                        DeviceIdsSelectedIndex = 0;
                    }
                }
                else if (selectedCollectionType == eSelectedCollectionType.DeviceIds)
                {
                    if (DeviceIdsSelectedIndex < 0) { return; }
                    if (DeviceIdsItemSource == null) { return; }

                    var selectedDeviceID = DeviceIdsItemSource[DeviceIdsSelectedIndex];
                    VariablesItemSource = new ObservableCollection<Variable>(selectedDeviceID.GetVariables());

                    if(VariablesItemSource.Count > 0)
                    {
                        VariableSelectedIndex = 0;
                    }
                }
            }
            catch(Exception exception)
            {
                // Any exception is only written to the console; the selected index already stored
                // stays as it is.
                Console.WriteLine("UpdateVisuals || " + exception.Message); 
            }
        }

        private int nodeIdsSelectedIndex = -1;
        public int NodeIdsSelectedIndex
        {
            get { return nodeIdsSelectedIndex; }
            set
            {
                // Equal values return before UpdateVisuals, so selecting the same index again does
                // not rebuild the device list.
                if (nodeIdsSelectedIndex == value) { return; }

                nodeIdsSelectedIndex = value;

                UpdateVisuals(eSelectedCollectionType.NodeIds);

                NotifyPropertyChanged("NodeIdsSelectedIndex");
            }
        }

        private int deviceIdsLastSelectedIndex = -1;
        private int deviceIdsSelectedIndex = -1;
        public int DeviceIdsSelectedIndex
        {
            get { return deviceIdsSelectedIndex; }
            set
            {
                if (deviceIdsSelectedIndex == value) { return; }

                deviceIdsLastSelectedIndex = deviceIdsSelectedIndex;
                deviceIdsSelectedIndex = value;

                UpdateVisuals(eSelectedCollectionType.DeviceIds);

                NotifyPropertyChanged("DeviceIdsSelectedIndex");
            }
        }

        private int variableSelectedIndex = -1;
        public int VariableSelectedIndex
        {
            get { return variableSelectedIndex; }
            set
            {
                if (variableSelectedIndex == value) { return; }

                variableSelectedIndex = value;

                UpdateVisuals(eSelectedCollectionType.Variables);

                NotifyPropertyChanged("VariableSelectedIndex");
            }
        }

        private int numberOfNodeIDs = 0;
        /// <summary>
        /// The count comes from NodeIdsItemSource, or 0 when it is null. The setter grows or
        /// shrinks the node list to the given count.
        /// </summary>
        public int NumberOfNodeIDs
        {
            get 
            {
                if(NodeIdsItemSource == null)
                {
                    return 0;
                }

                return NodeIdsItemSource.Count;
            }
            set
            {
                if (NumberOfNodeIDs == value) { return; }

                var valueIsBigger = value > NumberOfNodeIDs;
                var valueIsSmaller = value < NumberOfNodeIDs;

                // Requires NodeIdsItemSource to be set, since ToList on null throws.
                var listOfNodeIds = NodeIdsItemSource.ToList();

                if (valueIsBigger)
                {
                    var numberOfNodeIDsToAdd = value - NumberOfNodeIDs;
                    
                    // New nodes are seeded from the current count: going from 3 to 5 calls
                    // CreateDefaultNodeID with 3, then 4.
                    var nameSeed = NumberOfNodeIDs;

                    for (int i = 0; i < numberOfNodeIDsToAdd; i++)
                    {
                        var newNodeID = NodeID.CreateDefaultNodeID(nameSeed++);
                        listOfNodeIds.Add(newNodeID);
                    }
                }

                if (valueIsSmaller)
                {
                    var numberOfNodeIDsToRemove = NumberOfNodeIDs - value;

                    var numberOfCurrentNodeIDs = listOfNodeIds.Count;

                    // Removes from the end: going from 5 to 2 drops indices 4, 3 and 2, in that
                    // order.
                    for (int i = 0; i < numberOfNodeIDsToRemove; i++) 
                    {
                        listOfNodeIds.RemoveAt(numberOfCurrentNodeIDs - 1);
                        numberOfCurrentNodeIDs = listOfNodeIds.Count;
                    }
                }

                // Goes through the property so that groupID is updated and change notifications
                // fire.
                NodeIdsItemSource = new ObservableCollection<NodeID>(listOfNodeIds);

                numberOfNodeIDs = value;
                NotifyPropertyChanged("NumberOfNodeIDs");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        /// <summary>
        /// Loads the first node's devices and the first device's variables. Each early return
        /// leaves the deeper collections null.
        /// </summary>
        public DlgEditXmlDataStructure(SimulatorConfigFile simulator)
        {
            InitializeComponent();

            DataContext = this;

            SimulatorConfigFile = simulator;       
            
            // Called before any collection is assigned, so it runs before the setters write edits
            // into groupID.
            SimulatorConfigFile.SaveTemporaryXmlConfigurationFile();

            // Graphical Set-Up.............................................................
            groupID = SimulatorConfigFile.GetGroupID();

            if(groupID == null) { return; }

            NodeIdsItemSource = new ObservableCollection<NodeID>(groupID.GetNodeIdList());

            if (NodeIdsItemSource == null || NodeIdsItemSource.Count < 1) 
            {
                return;
            }

            // Set on the field, not the property, so UpdateVisuals does not run and the lines
            // below load the first node by hand. Because the index is already 0, the
            // DeviceIdsItemSource assignment then writes node 0's devices back into groupID.
            nodeIdsSelectedIndex = 0;
            var firstNodeID = NodeIdsItemSource[0];

            DeviceIdsItemSource = new ObservableCollection<DeviceID>(firstNodeID.GetDeviceIdList());

            if (DeviceIdsItemSource == null || DeviceIdsItemSource.Count < 1)
            {
                return;
            }

            // Same field-only assignment; it is needed before VariablesItemSource so that its
            // setter writes into device 0 of node 0.
            deviceIdsSelectedIndex = 0;
            var firstDeviceID = DeviceIdsItemSource[0];
            VariablesItemSource = new ObservableCollection<Variable>(firstDeviceID.GetVariables());

            lastNodeIdSeed = NodeIdsItemSource.Count + 1;
            lastDeviceIdSeed = DeviceIdsItemSource.Count + 1;
        }

        /// <summary>
        /// The new node gets one default device from CreateDefaultDeviceIDs(1). Selecting it as the
        /// last item runs UpdateVisuals, which loads that device list.
        /// </summary>
        private void Button_Add_New_Node_Click(object sender, RoutedEventArgs e)
        {
            NodeID newNodeID = new NodeID()
            {
                Name = "NodeID" + lastNodeIdSeed.ToString(),
                DeviceIDs = DeviceIDs.CreateDefaultDeviceIDs(1)
            };

            lastNodeIdSeed++;

            // Requires NodeIdsItemSource, which stays null when the configuration has no group.
            var nodeIdList = NodeIdsItemSource.ToList();
            nodeIdList.Add(newNodeID);

            NodeIdsItemSource = new ObservableCollection<NodeID>(nodeIdList);

            NodeIdsSelectedIndex = NodeIdsItemSource.Count - 1;
        }

        /// <summary>
        /// Keeps the selection on the same position, or on the new last item when the last one was
        /// removed. Removing index 2 of 3 selects 1; removing the only node leaves -1.
        /// </summary>
        private void Button_Remove_Node_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = NodeIdsSelectedIndex;

            if (selectedIndex < 0) { return; }
            if (selectedIndex >= NodeIdsItemSource.Count) { return; }

            var nodeIdList = NodeIdsItemSource.ToList();
            nodeIdList.RemoveAt(selectedIndex);

            NodeIdsItemSource = new ObservableCollection<NodeID>(nodeIdList);

            if (NodeIdsItemSource.Count > selectedIndex) { }
            else { selectedIndex--; }

            if (selectedIndex < 0 && NodeIdsItemSource.Count > 0) { selectedIndex = 0; }

            NodeIdsSelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Renames the shared NodeID in place, then replaces the collection with a copy so the list
        /// control is handed a new collection. The copy is made even when the dialog is cancelled.
        /// </summary>
        private void Button_Rename_Node_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = NodeIdsSelectedIndex;

            if (selectedIndex < 0) { return; }
            if (selectedIndex >= NodeIdsItemSource.Count) { return; }

            var nodeToRename = NodeIdsItemSource[selectedIndex];

            DlgRenameObject dlgRenameObject = new DlgRenameObject(nodeToRename.Name);
            var result = dlgRenameObject.ShowDialog();

            if (result == true)
            {
                nodeToRename.Name = dlgRenameObject.NewName;
            }

            var nodeIdList = NodeIdsItemSource.ToList();
            NodeIdsItemSource = new ObservableCollection<NodeID>(nodeIdList);
        }

        /// <summary>
        /// Uses the field directly. The new device starts with default variables and becomes
        /// selected, which loads them through UpdateVisuals.
        /// </summary>
        private void Button_Add_New_Device_Click(object sender, RoutedEventArgs e)
        {
            DeviceID newDevice = new DeviceID()
            {
                Name = $"DeviceID{lastDeviceIdSeed}",
                DeviceVariables = Variables.CreateDefaultVariables()
            };

            lastDeviceIdSeed++;

            var deviceIdsList = deviceIdsItemSource.ToList();
            deviceIdsList.Add(newDevice);

            DeviceIdsItemSource = new ObservableCollection<DeviceID>(deviceIdsList);

            DeviceIdsSelectedIndex = DeviceIdsItemSource.Count - 1;
        }

        /// <summary>
        /// Same index correction as node removal. The shortened device collection is written into
        /// the selected node before the selection moves.
        /// </summary>
        private void Button_Remove_Device_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = DeviceIdsSelectedIndex;

            if (selectedIndex < 0) { return; }
            if (selectedIndex >= DeviceIdsItemSource.Count) { return; }

            var deviceIdsList = DeviceIdsItemSource.ToList();
            deviceIdsList.RemoveAt(selectedIndex);

            DeviceIdsItemSource = new ObservableCollection<DeviceID>(deviceIdsList);

            if (DeviceIdsItemSource.Count > selectedIndex) { }
            else { selectedIndex--; }

            if (selectedIndex < 0 && DeviceIdsItemSource.Count > 0) { selectedIndex = 0; }

            DeviceIdsSelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Same rebuild after renaming as for nodes, which also writes the device list back into
        /// the selected node.
        /// </summary>
        private void Button_Rename_Device_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = DeviceIdsSelectedIndex;

            if (selectedIndex < 0) { return; }
            if (selectedIndex >= DeviceIdsItemSource.Count) { return; }

            var deviceToRename = DeviceIdsItemSource[selectedIndex];

            DlgRenameObject dlgRenameObject = new DlgRenameObject(deviceToRename.Name);
            var result = dlgRenameObject.ShowDialog();

            if (result == true)
            {
                deviceToRename.Name = dlgRenameObject.NewName;
            }

            var deviceIdsList = DeviceIdsItemSource.ToList();
            DeviceIdsItemSource = new ObservableCollection<DeviceID>(deviceIdsList);
        }

        private void Button_Add_New_Variable_Click(object sender, RoutedEventArgs e)
        {
            // The name uses count + 1, not a seed. For example, with Variable1 and Variable3 left
            // after a removal, the new one is also named Variable3. Type and variation flag are
            // set as strings.
            Variable newVariable = new Variable()
            {
                Name = $"Variable{VariablesItemSource.Count + 1}",
                TypeAsString = "double",
                VariationFlagAsString = "true"
            };

            var variablesList = VariablesItemSource.ToList();
            variablesList.Add(newVariable);

            VariablesItemSource = new ObservableCollection<Variable>(variablesList);

            VariableSelectedIndex = VariablesItemSource.Count - 1;
        }

        /// <summary>
        /// Same index correction as node removal. The shortened list is written into the selected
        /// device before the selection moves.
        /// </summary>
        private void Button_Remove_Variable_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = VariableSelectedIndex;

            if (selectedIndex < 0) { return; }
            if (selectedIndex >= VariablesItemSource.Count) { return; }

            var variablesList = VariablesItemSource.ToList();
            variablesList.RemoveAt(selectedIndex);

            VariablesItemSource = new ObservableCollection<Variable>(variablesList);

            if (VariablesItemSource.Count > selectedIndex) { }
            else { selectedIndex--; }

            if (selectedIndex < 0 && VariablesItemSource.Count > 0) { selectedIndex = 0; }

            VariableSelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Closes with DialogResult false and does not assign groupID to the configuration.
        /// </summary>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // A configuration without payload settings has no group to edit, and a group may have
            // no NodeIDs element.
            if (groupID != null)
            {
                // Rebuilds NodeIDs from the current collection so that nodes added or removed
                // since the last write-back are included.
                groupID.NodeIDs = new NodeIDs() { NodeIDsList = NodeIdsItemSource.ToList() };

                // Replace the original GroupID.
                SimulatorConfigFile.PayloadSettings.GroupID = groupID;
            }
            
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// PropertyChanged starts as an empty delegate, so Invoke runs even when there are no
        /// subscribers.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
    }
}
