/*
 * Runs the main window of an MQTT Sparkplug B simulator: its bound properties hold the broker and
 * startup settings read from the simulator configuration, and its buttons connect, publish and
 * disconnect. A connect opens two links. ConnectionInfo publishes the simulated nodes and devices,
 * and a separate MQTTspB util connection browses the broker's spBv1.0 namespace into a tree grid.
 * One BackgroundWorker publishes DDATA, either continuously or once. A second worker polls the
 * leaf values of expanded tree nodes, taking them from a list that the UI thread changes under a
 * lock. ConnectionInfo_OnConnected starts the reader and optional publishing. Disconnect, a broker
 * drop and application exit all go through DisposeVariables.
 */
using Microsoft.Win32;
using MQTTspBSimulator.Classes;
using MQTTspBSimulator.Classes.TreeGrid;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using T.Library;
using MQTTspB = T.ProtocolDriver.MQTTspB.Util;

namespace MQTTspBSimulator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Private_Fields

        /// <summary>
        /// Line count at which the LogText setter throws away the whole log and starts again, so
        /// the bound text box never grows without limit.
        /// </summary>
        private const int MAX_NUMBER_OF_LINES_LOG = 500;
        /// <summary>
        /// Name of the single root item of the tree grid; GetNameWithoutRootElement strips it
        /// before paths are passed to the MQTTspB util.
        /// </summary>
        private const string ROOT = "spBv1.0";

        /// <summary>
        /// Defaults used only until the constructor overwrites them with the values read from the
        /// simulator configuration.
        /// </summary>
        private string brokerUrl = "127.0.0.1";
        private int brokerPort = 1883;
        private string userName = "";
        private string password = "";
        private string groupIdName = "GroupID";
        private int numberOfNodeIDs = 1;
        private bool connectOnStartup = false;
        private bool publishDataOnStartup = false;
        private bool isMinimized = false;
        private bool blockConfigurationFields = false;

        /// <summary>
        /// Set once the first successful connect has enabled publishing and started the reader;
        /// cleared on disconnect, shutdown or a failed connect handler, so the next OnConnected
        /// runs that setup again.
        /// </summary>
        private bool initialized = false;
        private bool isConnected = false;
        private bool canPublishData = false;

        /// <summary>
        /// Count of DDATA messages published in the current session, one per device per publish
        /// cycle; reset by DisposeVariables and by a failed connect.
        /// </summary>
        private long _messagesSent = 0;

        private string logText = "";
        private string statusMessage = "";

        /// <summary>
        /// Channel half of the configuration string given to MQTTspB.PrepareConnect;
        /// Btn_Connect_Click joins it to nodeConfig with a newline.
        /// </summary>
        private string channelConfig = "Type=Collector;" +
                                       "TagProperties=;" +
                                       "TimePublishRate=500;" +
                                       "StoreAndForward=false;" +
                                       "PublishDBIRTHAfterNBIRTH=true;" +
                                       "UseParenthesesForArray=false";

        private string customConfigFile = string.Empty;

        /// <summary>
        /// Node half of the browse connection string, rebuilt on each connect as
        /// semicolon-separated positional fields: broker, port, client ID, credentials and then the
        /// TLS and QoS settings.
        /// </summary>
        private string nodeConfig = "";

        /// <summary>
        /// Background worker for publishing MQTT data.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Indicates if the background worker is being used.
        /// </summary>
        private bool _workerIsBusy = false;

        /// <summary>
        /// Represents sample mode (continuous or once).
        /// </summary>
        private enum Sampling
        {
            Continuous,
            OneSample
        }



        /// <summary>
        /// Publishing side of the simulator, created anew on each connect; its OnConnected and
        /// OnDisconnected events drive the window's connection state.
        /// </summary>
        private ConnectionInfo connectionInfo = null;
        /// <summary>
        /// Handle returned by MQTTspB.PrepareConnect for the browse connection; null until the
        /// first connect, and every MQTTspB call in this window takes it.
        /// </summary>
        private object mqttUtilServer = null;
        /// <summary>
        /// Number of messages appended since the log was last reset by the LogText setter; it is
        /// the measure checked against MAX_NUMBER_OF_LINES_LOG.
        /// </summary>
        private int numberOfLinesInLog = 0;
        /// <summary>
        /// Seeded generator shared with SimulationHelper, which receives it in the constructor and
        /// again whenever Btn_Connect_Click recreates the helper.
        /// </summary>
        private Random random = null;

        /// <summary>
        /// Worker that copies fresh values into the leaf rows of expanded nodes;
        /// readVariableWorkerIsBusy is set on the UI thread before each RunWorkerAsync, so it is
        /// not started twice.
        /// </summary>
        private BackgroundWorker readVariableWorker = null;
        private bool readVariableWorkerIsBusy = false;

        private DateTime lastChildrenElementChangedCallbackTime = DateTime.MinValue;

        /// <summary>
        /// Only cleared by DisposeVariables within this window.
        /// </summary>
        private Dictionary<string, DateTime> mapGroupIdChangedCallbackToLastCallbackTime =
            new Dictionary<string, DateTime>();

        /// <summary>
        /// Level separator of Sparkplug topic paths, used when the root name is stripped from tree
        /// paths.
        /// </summary>
        public static readonly string MQTTSPB_SEPARATOR = "/";

        /// <summary>
        /// This is the simulation class that works with the protocol driver to send topic/data commands
        /// over the MQTT connection.
        /// </summary>
        private SimulationHelper simulationClass;

        /// <summary>
        /// This list will be updated with those Parent Children Tages that require reading 
        /// their leaf child tags as attributes when the BG thread checks data.
        /// </summary>
        private List<TreeGridObject> parentsWithAttributesToRequestRead = new List<TreeGridObject>();

        /// <summary>
        /// Backing model of the tree grid; its TreeGridObjects collection always holds the single
        /// ROOT item after ReinitializeTreeGrid.
        /// </summary>
        private TreeGridViewModel treeGridViewModel;
        #endregion

        #region Public_Fields
        /// <summary>
        /// Starts with an empty handler, so the event always has at least one subscriber even
        /// before the XAML bindings attach.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public string BrokerUrl
        {
            get => brokerUrl;
            set
            {
                if (brokerUrl == value)
                {
                    return;
                }
                brokerUrl = value;
                this.NotifyPropertyChanged("BrokerUrl");
            }
        }

        public int BrokerPort
        {
            get => brokerPort;
            set
            {
                if (brokerPort == value)
                {
                    return;
                }
                brokerPort = value;
                this.NotifyPropertyChanged("BrokerPort");
            }
        }

        public string UserName
        {
            get => userName;
            set
            {
                if (userName == value)
                {
                    return;
                }
                userName = value;
                this.NotifyPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Unlike the other settings, it raises no change notification; the PasswordBox pushes its
        /// text in through PasswordChanged instead of through a binding.
        /// </summary>
        public string Password
        {
            get => password;
            set
            {
                if (password == value)
                {
                    return;
                }
                password = value;
            }
        }

        public string GroupIdName
        {
            get => groupIdName;
            set
            {
                if (groupIdName == value)
                {
                    return;
                }
                groupIdName = value;
                this.NotifyPropertyChanged("GroupIdName");
            }
        }

        public int NumberOfNodeIDs
        {
            get => numberOfNodeIDs;
            set
            {
                if (numberOfNodeIDs == value)
                {
                    return;
                }
                numberOfNodeIDs = value;
                this.NotifyPropertyChanged("NumberOfNodeIDs");
            }
        }

        public bool ConnectOnStartup
        {
            get => connectOnStartup;
            set
            {
                if (connectOnStartup == value)
                {
                    return;
                }
                connectOnStartup = value;
                this.NotifyPropertyChanged("ConnectOnStartup");
            }
        }

        public bool PublishDataOnStartup
        {
            get => publishDataOnStartup;
            set
            {
                if (publishDataOnStartup == value)
                {
                    return;
                }
                publishDataOnStartup = value;
                this.NotifyPropertyChanged("PublishDataOnStartup");
            }
        }

        public bool IsMinimized
        {
            get => isMinimized;
            set
            {
                if (isMinimized == value)
                {
                    return;
                }
                isMinimized = value;
                this.NotifyPropertyChanged("IsMinimized");
            }
        }

        public bool BlockConfigurationFields
        {
            get => blockConfigurationFields;
            set
            {
                if (blockConfigurationFields == value)
                {
                    return;
                }
                // IsFieldEnabled is derived from this flag, so its binding is refreshed too.
                blockConfigurationFields = value;
                this.NotifyPropertyChanged("BlockConfigurationFields");
                this.NotifyPropertyChanged("IsFieldEnabled");
            }
        }

        public bool IsConnected
        {
            get => isConnected;
            set
            {
                if (isConnected == value)
                {
                    return;
                }
                // Every property derived from the connection state is re-announced here, so the
                // buttons and fields bound to them update together.
                isConnected = value;
                NotifyPropertyChanged("IsConnected");
                NotifyPropertyChanged("IsNotConnected");
                NotifyPropertyChanged("IsFieldEnabled");
                NotifyPropertyChanged("CanPublishData");
                NotifyPropertyChanged("CanStopPublishData");
            }
        }

        public bool IsNotConnected => !IsConnected;

        public bool CanPublishData
        {
            get => canPublishData;
            set
            {
                // Has no equality check, so each assignment notifies; the derived
                // CanStopPublishData is refreshed with it.
                canPublishData = value;
                NotifyPropertyChanged("CanPublishData");
                NotifyPropertyChanged("CanStopPublishData");
            }
        }

        /// <summary>
        /// True while connected with the publish buttons disabled, which is the state the publish
        /// handlers set while the DDATA worker runs.
        /// </summary>
        public bool CanStopPublishData => !CanPublishData && IsConnected;

        public string LogText
        {
            get => logText;
            set
            {
                // Reset rule: once 500 messages have been counted, whatever value is being
                // assigned is replaced by an empty log. For example, the 501st OnLogMessage call
                // first assigns the old text plus a newline, which becomes ""; the count drops to
                // 0 and the message is then appended to an empty log.
                if (numberOfLinesInLog >= MAX_NUMBER_OF_LINES_LOG)
                {
                    numberOfLinesInLog = 0;
                    value = "";
                }

                if (logText == value)
                {
                    return;
                }
                logText = value;
                this.NotifyPropertyChanged("LogText");
            }
        }

        public string StatusMessage
        {
            get => statusMessage;
            set
            {
                if (statusMessage == value)
                {
                    return;
                }
                statusMessage = value;
                this.NotifyPropertyChanged("StatusMessage");
            }
        }

        /// <summary>
        /// Configuration fields are editable only when not blocked by configuration and not
        /// connected; for example, connected with no block gives false, and disconnected with a
        /// block also gives false.
        /// </summary>
        public bool IsFieldEnabled
        {
            get
            {
                if (this.blockConfigurationFields)
                {
                    return false;
                }
                return IsNotConnected;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Wires the UI and both workers, then loads every setting from the configuration named by
        /// customConfigFile. The grid is filled and any automatic connect runs only in the Loaded
        /// handler.
        /// </summary>
        public MainWindow(string customConfigFile)
        {
            InitializeComponent();
            // The window is its own binding source, so the XAML binds directly to the properties
            // above; only the tree grid gets a separate view model.
            this.DataContext = this;

            this.treeGridViewModel = new TreeGridViewModel();
            this.treeGrid.DataContext = treeGridViewModel;

            // On application exit the settings are saved and both connections are released, see
            // Current_Exit.
            Application.Current.Exit += new ExitEventHandler(Current_Exit);

            // Publishing worker: cancellation is what ends both sampling modes, and progress
            // carries the connection state to the status bar.
            _worker = new BackgroundWorker();
            _worker.DoWork += WorkerMqtt_DoWork;
            _worker.RunWorkerCompleted += WorkerMqtt_RunWorkerCompleted;
            _worker.ProgressChanged += WorkerMqtt_ProgressChanged;
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;

            this.readVariableWorker = new BackgroundWorker();
            this.readVariableWorker.DoWork += WorkerReadVariable_DoWork;
            this.readVariableWorker.RunWorkerCompleted += WorkerReadVariable_RunWorkerCompleted;
            this.readVariableWorker.ProgressChanged += WorkerReadVariable_ProgressChanged;
            this.readVariableWorker.WorkerReportsProgress = true;
            this.readVariableWorker.WorkerSupportsCancellation = true;

            // Seeds from a fresh GUID's hash instead of the clock, so instances started at the
            // same moment still produce different simulated values.
            this.random = new Random(Guid.NewGuid().GetHashCode());
            this.simulationClass = new SimulationHelper(this.random, customConfigFile);
            this.customConfigFile = customConfigFile;

            // Settings are assigned through their properties, so each raises its change
            // notification and the bound fields show the loaded values.
            this.IsMinimized = this.simulationClass.SimulatorConfig.GetIsMinimized();
            this.ConnectOnStartup = this.simulationClass.SimulatorConfig.GetConnectOnStartup();
            this.PublishDataOnStartup = this.simulationClass.SimulatorConfig.GetSendDataOnStartup();
            this.BlockConfigurationFields = this.simulationClass.SimulatorConfig.GetBlockConfigurationFields();
            this.GroupIdName = this.simulationClass.SimulatorConfig.GetGroupID().Name;
            this.NumberOfNodeIDs = this.simulationClass.SimulatorConfig.GetNumberOfNodes();

            this.BrokerUrl = this.simulationClass.SimulatorConfig.GetBrokerUrl();
            this.BrokerPort = this.simulationClass.SimulatorConfig.GetBrokerPort();
            this.UserName = this.simulationClass.SimulatorConfig.GetUserName();
            this.Password = this.simulationClass.SimulatorConfig.GetPassword();

            if (this.IsMinimized)
            {
                this.WindowState = WindowState.Minimized;
            }

            // The tree grid is reset and the optional automatic connect runs only after the window
            // has loaded.
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is reset to the bare root before a connect can add group elements beneath
            // it.
            this.ReinitializeTreeGrid();
            if (this.ConnectOnStartup)
            {
                // Reuses the button handler, which ignores sender and e.
                Btn_Connect_Click(null, null);
            }
        }
        #endregion

        #region Methods
        #region Events
        /// <summary>
        /// The settings are saved before DisposeVariables runs, because a shutdown dispose sets
        /// simulationClass to null.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            if (this.simulationClass != null)
            {
                this.simulationClass.SaveXmlConfigurationFile(this.BrokerUrl, this.BrokerPort, this.UserName, this.Password,
                                                              this.IsMinimized, this.PublishDataOnStartup,
                                                              this.ConnectOnStartup, this.BlockConfigurationFields);
            }
            // Disposes as a shutdown, so the publishing connection is released even when it no
            // longer reports a connected state.
            this.DisposeVariables();
        }

        /// <summary>
        /// Publishes DDATA messages every second until cancelled, or once when a single sample is requested.
        /// </summary>
        /// <param name="sender">publish data BG thread</param>
        /// <param name="e">e.Argument -- the sampling mode (continuous or one sample).</param>
        private void WorkerMqtt_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            Sampling sampling = (Sampling)e.Argument;
            // Also set by the button handlers before RunWorkerAsync; setting it here covers any
            // other caller.
            _workerIsBusy = true;
            
            while (!worker.CancellationPending)
            {
                try
                {
                    // PublishDDATAMessages and PublishRate need connectionInfo, which only
                    // Btn_Connect_Click creates, so the worker must not run before a connect.
                    connectionInfo.PublishDDATAMessages();

                    // A single sample cancels itself after the first publish; the loop then still
                    // sleeps and reports once before it ends.
                    if (sampling == Sampling.OneSample)
                    {
                        worker.CancelAsync();
                    }

                    // Counted only after the publish returns without throwing; for example, with 4
                    // devices each successful cycle adds 4.
                    if (simulationClass != null && simulationClass.SimulatorConfig != null)
                    {
                        _messagesSent += simulationClass.SimulatorConfig.GetTotalNumberOfDevices();
                    }
                }
                catch (Exception ex) { ConnectionInfo_OnLogMessage(ex.Message); }

                // The pause of PublishRate, one second, sets the continuous publish rate. It sits
                // outside the try block, so a failing publish also waits instead of spinning.
                System.Threading.Thread.Sleep(connectionInfo.PublishRate);
                // The progress state is the connection's, so a lost link shows "Not connected".
                worker.ReportProgress(0, connectionInfo.IsConnected());
            }

            _workerIsBusy = false;

            // Both exits from the loop come from a cancellation request, so the run is reported as
            // cancelled even after a single sample. RunWorkerCompleted re-enables publishing
            // either way while connected.
            e.Cancel = true;
        }

        /// <summary>
        /// This function presents the publishing progress and the broker connection status.
        /// </summary>
        /// <param name="sender">publish data BG thread</param>
        /// <param name="e">e.UserState -- bool value that tells if the broker is connected or not.</param>
        private void WorkerMqtt_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, since the worker was created there; UserState is the bool
            // reported by DoWork.
            bool isConnectedToBroker = (bool)e.UserState;
            string statusMessage = $"Connected to Broker: {BrokerUrl}:{BrokerPort} -- Publishing DDATA || || Messages Sent: {_messagesSent}";

            if (!isConnectedToBroker)
            {
                statusMessage = $"Not connected to Broker: {BrokerUrl}:{BrokerPort}";
            }

            // Logs one line per cycle, so a continuous run reaches the log's line limit after a
            // number of cycles equal to MAX_NUMBER_OF_LINES_LOG.
            ConnectionInfo_OnLogMessage($"Publishing || DDATA || Total sent in this session: {this._messagesSent}");

            this.StatusMessage = statusMessage;
        }

        /// <summary>
        /// When the publish data BG thread is completed, we enable the start publish data button if still connected.
        /// </summary>
        /// <param name="sender">The publish data BG</param>
        /// <param name="e">n/a</param>
        private void WorkerMqtt_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-enables the publish buttons only while still connected; after a disconnect they
            // stay disabled.
            CanPublishData = IsConnected;
        }

        /// <summary>
        /// Loops once a second until cancelled. Each pass snapshots the expanded parents, collects
        /// their leaf rows now in the grid and fetches fresh children from the broker. Values are
        /// copied onto the rows whose full path matches, ignoring case.
        /// </summary>
        private void WorkerReadVariable_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            // Set here as well as by the starters; cleared only after the loop ends, which lets
            // RunWorkerCompleted tell whether a restart is needed.
            this.readVariableWorkerIsBusy = true;
            while (!worker.CancellationPending)
            {
                try
                {
                    // The list is copied under the lock, so the UI thread can add or remove
                    // parents while this pass works on the copy.
                    List<TreeGridObject> parentsWithAttsToRequest;
                    lock (this.parentsWithAttributesToRequestRead)
                    {
                        parentsWithAttsToRequest = new List<TreeGridObject>(this.parentsWithAttributesToRequestRead);
                    }

                    // A continue inside the try still runs the finally block, so an empty list, a
                    // missing handle or a dropped link waits a second instead of spinning.
                    if (parentsWithAttsToRequest.Count < 1)
                    {
                        continue;
                    }

                    // Leaf rows already shown in the grid for each parent; these are the objects
                    // the grid binds to and receive the new values.
                    List<TreeGridObject> initialAttributesReading = new List<TreeGridObject>();
                    foreach (TreeGridObject parentGridObject in parentsWithAttsToRequest)
                    {
                        List<TreeGridObject> leafAttributes = parentGridObject.Children.Where(x => !x.IsBranch).ToList();
                        if (leafAttributes is null || leafAttributes.Count < 1)
                        {
                            continue;
                        }

                        initialAttributesReading.AddRange(leafAttributes);
                    }

                    // The browse handle exists only after the first connect.
                    if (mqttUtilServer is null)
                    {
                        continue;
                    }

                    if (!MQTTspB.IsConnected(mqttUtilServer))
                    {
                        continue;
                    }

                    // Fresh rows built from the broker; they are not added to the tree, only read
                    // for their values and timestamps.
                    List<TreeGridObject> listOfObjects = new List<TreeGridObject>();
                    foreach (TreeGridObject backgroundGridObject in parentsWithAttsToRequest)
                    {
                        List<TreeGridObject> children = GetChildrenElements(backgroundGridObject);
                        if (children is not null)
                        {
                            listOfObjects.AddRange(children);
                        }
                    }

                    if (listOfObjects is null)
                    {
                        continue;
                    }

                    foreach (TreeGridObject gridObject in listOfObjects)
                    {
                        // Matching is by the full path text, ignoring case, so a broker row and a
                        // grid row are paired even though they are different objects.
                        TreeGridObject matchedGridObject = initialAttributesReading.Find(x => string.Equals(x.FullDisplayString, gridObject.FullDisplayString,
                                                                                                            StringComparison.OrdinalIgnoreCase));
                        if (matchedGridObject is null || matchedGridObject.IsBranch)
                        {
                            continue;
                        }

                        // Every matched value is copied; Double values are then overwritten with a
                        // copy rounded to two places, for example 12.3456 becomes "12.35".
                        matchedGridObject.ObjValue = gridObject.ObjValue;
                        if (string.Equals(gridObject.Type, "Double"))
                        {
                            double objValDouble = TConvert.ToDouble(gridObject.ObjValue);
                            matchedGridObject.ObjValue = TConvert.ToString(Math.Round(objValDouble, 2));
                        }

                        matchedGridObject.Timestamp = gridObject.Timestamp;
                    }
                }
                catch { }
                finally
                {
                    // The one-second pause is in the finally block, so it also follows a pass that
                    // threw, since the catch swallows every exception.
                    System.Threading.Thread.Sleep(1000);
                }
            }

            // Cleared after the loop; a connect arriving before this line finds the worker busy,
            // which is why RunWorkerCompleted restarts it.
            readVariableWorkerIsBusy = false;

            e.Cancel = true;
        }

        /// <summary>
        /// Expects UserState to be a DataTable with Name, Type, Value, Timestamp and IsAttribute
        /// columns.
        /// </summary>
        private void WorkerReadVariable_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DataTable dataTable = (DataTable)e.UserState;

            // Copy of the incoming rows with Name, Type, Value and Timestamp columns only.
            DataTable writeTable = new DataTable();
            writeTable.Columns.Add("Name", typeof(string));
            writeTable.Columns.Add("Type", typeof(string));
            writeTable.Columns.Add("Value", typeof(object));
            writeTable.Columns.Add("Timestamp", typeof(DateTime));

            foreach (DataRow row in dataTable.Rows)
            {
                bool isAttribute = TConvert.To<bool>(row["IsAttribute"]);

                DataRow writeRow = writeTable.NewRow();
                writeRow["Name"] = row["Name"];

                object originalValue = row["Value"];

                double dblValue;
                // Any value whose text parses as a double is rounded to four places in the
                // incoming row as well as in the copy, for example "3.14159265" becomes 3.1416;
                // other values pass through unchanged.
                if (double.TryParse(TConvert.ToString(originalValue), out dblValue))
                {
                    dblValue = Math.Round(dblValue, 4);
                    originalValue = dblValue;
                }
                row["Value"] = originalValue;
                writeRow["Value"] = row["Value"];
                writeRow["Timestamp"] = row["Timestamp"];
                writeRow["Type"] = row["Type"];

                // Only attribute rows keep their type; other rows get an empty Type.
                if (!isAttribute)
                {
                    writeRow["Type"] = "";
                }

                writeTable.Rows.Add(writeRow);
            }
        }

        private void WorkerReadVariable_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A connect that came while the cancelled reader was finishing found it busy, so the
            // reader starts again here.
            if (IsConnected && !this.readVariableWorkerIsBusy)
            {
                this.readVariableWorkerIsBusy = true;
                this.readVariableWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// This method is called when stop publish button is clicked.
        /// </summary>
        /// <param name="sender">stop publish button</param>
        /// <param name="e">n/a</param>
        private void Btn_StopPublishContinuousData_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the worker finishes its current sleep and report, and
            // RunWorkerCompleted then re-enables publishing.
            _worker.CancelAsync();
        }


        /// <summary>
        /// Clears the fields in the log for more data to be posted.
        /// </summary>
        /// <param name="sender">The sender of the click clear log button event.</param>
        /// <param name="e">n/a</param>
        private void Btn_ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Clears the text; numberOfLinesInLog is changed only by the setter's reset and by
            // OnLogMessage.
            LogText = string.Empty;
        }

        /// <summary>
        /// Opens both links. The publishing ConnectionInfo reports success later through
        /// OnConnected, and only that handler sets IsConnected. The MQTTspB browse connection is
        /// opened synchronously here, and its structure changes are routed to
        /// ChildrenElementChanged.
        /// </summary>
        private void Btn_Connect_Click(object sender, RoutedEventArgs e)
        {
            string connectingStatus = "Connecting...";
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;

                // Mark in UI this operation
                this.StatusMessage = connectingStatus;
                ConnectionInfo_OnLogMessage(connectingStatus);

                string brokerUrl = BrokerUrl;
                int portNumber = BrokerPort;
                string userName = UserName;
                string password = Password;

                // A shutdown dispose nulls the helper, so it is rebuilt from the same
                // configuration file before reuse.
                if (simulationClass is null)
                {
                    simulationClass = new SimulationHelper(random, this.customConfigFile);
                }

                // Connections left from a dropped session still try to reconnect; they are released
                // before new ones are made.
                this.connectionInfo?.DisposeConnection();
                // A new ConnectionInfo is built on every connect, so the event handlers below are
                // attached to this instance only.
                this.connectionInfo = new ConnectionInfo(this.simulationClass);
                this.connectionInfo.OnLogMessage += ConnectionInfo_OnLogMessage;

                // The fields are positional: empty entries keep their slots, and the final
                // semicolon ends the keep-alive field.
                nodeConfig = "";
                nodeConfig += $"{brokerUrl};"; // Server address
                nodeConfig += $"{portNumber};"; // Port
                nodeConfig += $"treeView_SimulatorClient;"; // Client ID
                nodeConfig += $"{userName};"; //Username
                nodeConfig += $"{password};"; // Password
                nodeConfig += $";"; // Protocol
                nodeConfig += $";"; // Projects folder
                nodeConfig += $"None;"; // SSL/TLS
                nodeConfig += $"False;"; // Allow certificates with errors?
                nodeConfig += $";"; // Root CA
                nodeConfig += $"AtLeastOnce;"; // Quality of Service
                nodeConfig += $"10;"; // Keep Alive (secs)

                string config = channelConfig + "\n" + nodeConfig;
                this.connectionInfo.SetNewSimulatorSettings(this.simulationClass.SimulatorConfig);
                this.connectionInfo.OnConnected += ConnectionInfo_OnConnected;
                this.connectionInfo.OnDisconnected += ConnectionInfo_OnDisconnected;
                // Simulator settings and event handlers are attached before the connection starts,
                // so an early connect event is not missed.
                this.connectionInfo.InitializeMqttConnection();

                mqttUtilServer = MQTTspB.PrepareConnect(config);

                // Static setting of the MQTTspB util, set before its first use on this handle.
                MQTTspB.ShouldNotRequestRebirthOnGetChildrenElements = true;

                // Connect reports failures as returned text rather than an exception, so a failure
                // is only logged and the window stays in its current state.
                string errors = MQTTspB.Connect(mqttUtilServer);
                if (!string.IsNullOrEmpty(errors))
                {
                    this.ConnectionInfo_OnLogMessage($"TreeView ConnectionError: {errors}");
                }

                // Assigned after Connect, as a static callback that stays set across reconnects.
                MQTTspB.ChildrenElementChangedCallback = ChildrenElementChanged;

                // Asks for the top-level elements once the link is up; the returned table is not
                // kept here.
                if (MQTTspB.IsConnected(mqttUtilServer))
                {
                    MQTTspB.GetChildrenElements(mqttUtilServer, "", false, false, false, out errors);
                }
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message after " -- " only when one exists and has
                // text.
                string connectionError = "Connection Error: " + ex.Message +
                    (ex.InnerException is null ? "" : String.IsNullOrEmpty(ex.InnerException.Message) ? "" : " -- " + ex.InnerException.Message);

                // Only the failure path sets the connection state here; success is reported
                // through ConnectionInfo_OnConnected.
                IsConnected = false;

                this.StatusMessage = connectionError;
                ConnectionInfo_OnLogMessage(connectionError);

                _messagesSent = 0;
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Disconnects from the broker and empties the tree grid.
        /// </summary>
        /// <param name="sender">The sender of the Disconnect button click event.</param>
        /// <param name="e">n/a</param>
        private void btn_Disconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;

                // Publishing is disabled before the connection state changes, so
                // CanStopPublishData is already false when the buttons refresh.
                CanPublishData = false;

                IsConnected = false;

                string status = "Disconnecting...";
                this.StatusMessage = status;
                ConnectionInfo_OnLogMessage(status);

                // Empty the tree grid
                this.ReinitializeTreeGrid();

                // Dispose all variables
                this.DisposeVariables(false);

                // Logged as the death messages of the session, using the count as it stood before
                // DisposeVariables reset it.
                ConnectionInfo_OnLogMessage($"Publishing || NDEATH and DDEATH || Total sent in this session: {this._messagesSent}");

                status = "Disconected";
                this.StatusMessage = status;
                ConnectionInfo_OnLogMessage(status);
            }
            catch(Exception ex)
            {
                this.StatusMessage = ex.Message;
                ConnectionInfo_OnLogMessage(ex.Message);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// This is the click event function for publishing continuous data from the simulator.
        /// </summary>
        /// <param name="sender">The sender of the publish data click event.</param>
        /// <param name="e">n/a</param>
        private void Btn_PublishContinuousData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only allow starting the publish data thread if not done from the UI.
                CanPublishData = false;

                // The flag is set here on the UI thread before RunWorkerAsync, so a second click
                // made before DoWork starts does not restart a worker that is still busy, which
                // BackgroundWorker refuses with an exception.
                if (!_workerIsBusy)
                {
                    this._workerIsBusy = true;
                    _worker.RunWorkerAsync(Sampling.Continuous);
                }
            }
            catch (Exception ex)
            {
                TException.Log(ex);
            }
        }

        /// <summary>
        /// This is the click event function when publishing one data sample from the simulator.
        /// </summary>
        /// <param name="sender">The sender of the publish one data click event.</param>
        /// <param name="e">n/a</param>
        private void Btn_PublishOneDataSample_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only allow starting the publish data thread if not done from the UI.
                CanPublishData = false;

                if (!_workerIsBusy)
                {
                    this._workerIsBusy = true;
                    _worker.RunWorkerAsync(Sampling.OneSample);
                }
            }
            catch (Exception ex)
            {
                TException.Log(ex);
            }
        }

        /// <summary>
        /// This is the shutdown button event click.
        /// </summary>
        /// <param name="sender">The shutdown button.</param>
        /// <param name="e">n/a</param>
        private void Btn_Shutdown_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is released unless the user confirms.
            if (MessageBox.Show("Shutdown Application?", "Shutdown", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            // Only a connected publisher is released here; Close follows, and the exit path runs
            // its own shutdown dispose.
            if (this.connectionInfo != null && this.connectionInfo.IsConnected())
            {
                this.connectionInfo.DisposeConnection();
            }

            this.initialized = false;

            ConnectionInfo_OnLogMessage("Shutting Down...");

            // Requests cancellation only; it does not wait for the worker to stop before the
            // window closes.
            _worker.CancelAsync();

            this.Close();
        }

        /// <summary>
        /// Tears down a session: publishing connection, browse connection, connection state and
        /// both workers. isShutdown true also drops the simulation helper, and it releases the
        /// publisher even when it is no longer connected.
        /// </summary>
        private void DisposeVariables(bool isShutdown = true)
        {
            // At shutdown the connections are released even when the broker dropped them, since
            // their workers keep trying to reconnect.
            if (this.connectionInfo != null && (isShutdown || this.connectionInfo.IsConnected()))
            {
                this.connectionInfo.DisposeConnection();
            }

            // Btn_Connect_Click recreates the helper when it finds it null, so a later connect
            // still works.
            if (isShutdown && simulationClass is not null)
            {
                simulationClass = null;
            }

            // The browse connection is closed only while the util reports it connected.
            if (mqttUtilServer is not null &&
                MQTTspB.IsConnected(mqttUtilServer))
            {
                MQTTspB.Disconnect(mqttUtilServer);
            }

            // Setting this also refreshes IsNotConnected, IsFieldEnabled and the publish button
            // states through the setter.
            IsConnected = false;
            this.mapGroupIdChangedCallbackToLastCallbackTime.Clear();

            // Both workers are only asked to stop; their RunWorkerCompleted handlers decide
            // whether anything restarts.
            this.readVariableWorker.CancelAsync();
            this._worker.CancelAsync();
            this.initialized = false;
            this._messagesSent = 0;
        }

        /// <summary>
        /// This method captures the changed event for the password box.
        /// </summary>
        /// <param name="sender">The sender of the password field that has changed.</param>
        /// <param name="e">n/a</param>
        private void PasswordBox_Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Keeps the Password property in step with the box.
            Password = this.passwordBox_Password.Password;
        }

        /// <summary>
        /// This method captures the Open Simulator Configuration File button click event.
        /// </summary>
        /// <param name="sender">The sender of the open configuration file button event.</param>
        /// <param name="e">n/a</param>
        private void Button_OpenEditStructure_Click(object sender, RoutedEventArgs e)
        {
            /* Save this information in case it the user cancel modifications. */
            this.simulationClass.SimulatorConfig.SaveTemporaryXmlConfigurationFile();

            DlgEditXmlDataStructure dlgEditXmlDataStructure = new DlgEditXmlDataStructure(this.simulationClass.SimulatorConfig);

            // On OK the dialog's configuration becomes live and is saved with the current
            // connection settings; on cancel the copy saved before the dialog is restored.
            if (dlgEditXmlDataStructure.ShowDialog() == true)
            {
                this.NumberOfNodeIDs = dlgEditXmlDataStructure.NumberOfNodeIDs;
                this.simulationClass.SetNewSimulatorSettings(dlgEditXmlDataStructure.SimulatorConfigFile);
                this.simulationClass.SaveXmlConfigurationFile(this.BrokerUrl, this.BrokerPort, this.UserName, this.password,
                                                              this.IsMinimized, this.PublishDataOnStartup,
                                                              this.ConnectOnStartup, this.BlockConfigurationFields);
                this.simulationClass.SimulatorConfig.DeleteTemporaryXmlConfigurationFile();
            }
            else
            {
                /* Update internal XML config file in case of cancel */
                Classes.XmlParser.SimulatorConfigFile simulatorConfigFile = SimulationHelper.ParseXmlConfigurationFile(Classes.XmlParser.SimulatorConfigFile.TEMP_XML_PATH);
                // Only the file path is taken from the live configuration, so the restored
                // settings keep pointing at the current configuration file rather than at the
                // temporary copy.
                simulatorConfigFile.ConfigurationFile = this.simulationClass.SimulatorConfig.ConfigurationFile;
                this.simulationClass.SetNewSimulatorSettings(simulatorConfigFile);

                this.simulationClass.SimulatorConfig.DeleteTemporaryXmlConfigurationFile();
            }
        }

        /// <summary>
        /// This function sends a message to the simulator MQTT connection
        /// to update its log text area.
        /// </summary>
        /// <param name="logMessage">The simulator driver log message to show</param>
        private void ConnectionInfo_OnLogMessage(string logMessage)
        {
            // Queued on the window's dispatcher so workers and connection events can log from any
            // thread; messages appear in queue order.
            this.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // A newline is added only between messages, never before the first one.
                if (!string.IsNullOrEmpty(LogText))
                {
                    LogText += "\n";
                }

                LogText += logMessage;
                scrollViewer_log.ScrollToBottom();
                // Counts messages, not text lines, so a message that contains newlines still
                // counts as one.
                numberOfLinesInLog++;
            }));
        }

        /// <summary>
        /// This function dispatches a DISCONNECT Broker message and clears several connection parameters.
        /// This method is called whenever there is a "On Disconnect" event from the MQTT spBv1.0 connection.
        /// </summary>
        /// <param name="e">the On Disconnect event created from the MQTT spBv1.0 connection.</param>
        private void ConnectionInfo_OnDisconnected(MQTTnet.MqttClientDisconnectedEventArgs e)
        {
            // A drop is handled like a user disconnect, except that the tree grid is left as it
            // is.
            DisposeVariables(isShutdown: false);
            this.StatusMessage = "Disconnected From Broker";
            this.initialized = false;
        }

        /// <summary>
        /// This function handles a Successful CONNECT Broker message: it optionally starts publishing
        /// data (DDATA), starts reading variables in the background and saves the configuration.
        /// </summary>
        /// <param name="e">
        /// This is the Successful Connect event created from the MQTT spBv1.0 connection.
        /// </param>
        private void ConnectionInfo_OnConnected(MQTTnet.MqttClientConnectedEventArgs e)
        {
            try
            {
                // Runs only for the first connect since the last reset of initialized, so repeated
                // connect events do not re-enable publishing or restart it.
                if (!this.initialized)
                {
                    CanPublishData = true;
                    IsConnected = true;
                    this.StatusMessage = "Connected with Success -- Birth Messages sent";
                }

                // Only allow starting the publish data thread if not done from the UI.
                if (PublishDataOnStartup && !this.initialized)
                {
                    this.Btn_PublishContinuousData_Click(null, null);
                }
                this.initialized = true;

                // Starts the value reader if it is idle; when it is still finishing after a
                // cancel, its RunWorkerCompleted restarts it instead.
                if (!this.readVariableWorkerIsBusy)
                {
                    this.readVariableWorkerIsBusy = true;
                    this.readVariableWorker.RunWorkerAsync();
                }

                // The settings are saved on every successful connect, not only the first.
                this.simulationClass.SaveXmlConfigurationFile(this.BrokerUrl, this.BrokerPort, this.UserName, this.password,
                                                              this.IsMinimized, this.PublishDataOnStartup,
                                                              this.ConnectOnStartup, this.BlockConfigurationFields);
            }
            catch (Exception ex)
            {
                // Don't do anything since this is a thread.
                TException.Log(ex);

                // Try again...
                this.initialized = false;
            }
        }

        /// <summary>
        /// This function dispatches the added and deleted Children Element messages to the UI thread.
        /// </summary>
        /// <param name="elementName">The path of the changed element.</param>
        /// <param name="action">The change action ("added" or "deleted").</param>
        private void ChildrenElementChanged(string elementName, string action)
        {
            // During application shutdown there is no dispatcher to post to, so the change is
            // ignored.
            if (Application.Current == null)
            {
                return;
            }

            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;

            // Action matching ignores case, so "Added" and "added" both go to NodesAdded; any
            // other action is ignored.
            if (String.Compare(action, "added", true) == 0)
            {
                dispatcher.BeginInvoke((Action)delegate ()
                {
                    NodesAdded(elementName);
                });
            }

            if (String.Compare(action, "deleted", true) == 0)
            {
                dispatcher.BeginInvoke((Action)delegate ()
                {
                    RemoveNodes(elementName);
                });
            }
        }

        /// <summary>
        /// Builds tree objects for the visible children of parent from the broker's element table.
        /// A row that is not an attribute becomes a branch, and the list is empty when nothing
        /// could be read.
        /// </summary>
        private List<TreeGridObject> GetChildrenElements(TreeGridObject parent)
        {
            List<TreeGridObject> rVal = new List<TreeGridObject>();

            string parentAddress = parent.FullDisplayString;
            List<DataRow> attributes = GetChildrenElementsAsListOfRows(parent);

            // When the first read returns nothing, one more attempt is made after 50 ms; a second
            // empty result returns an empty list, never null.
            if (attributes is null || attributes.Count < 1)
            {
                Thread.Sleep(50);
                attributes = GetChildrenElementsAsListOfRows(parent);
            }

            if (attributes is null || attributes.Count < 1)
            {
                return rVal;
            }

            // Rows arrive filtered and sorted by name, so the tree objects keep that order.
            foreach (DataRow row in attributes)
            {
                string name = TConvert.To<string>(row["Name"]);
                bool hasChildren = TConvert.To<bool>(row["hasChildren"]);
                // A row that is not an attribute is a branch.
                bool isBranch = !TConvert.To<bool>(row["isAttribute"]);
                string type = TConvert.To<string>(row["Type"]);
                string value = TConvert.To<string>(row["Value"]);
                DateTime timestamp = TConvert.To<DateTime>(row["Timestamp"]);

                TreeGridObject treeGridObject = new TreeGridObject(name, type, timestamp, value, isBranch, parent);

                rVal.Add(treeGridObject);
            }

            return rVal;
        }

        /// <summary>
        /// Leaves only the bare ROOT item and makes the grid recalculate its column widths.
        /// </summary>
        private void ReinitializeTreeGrid()
        {
            this.treeGridViewModel.TreeGridObjects.Clear();

            TreeGridObject rootTreeGridObject = new TreeGridObject(ROOT, null, DateTime.MinValue, null, true, null);
            this.treeGridViewModel.TreeGridObjects.Add(rootTreeGridObject);

            this.treeGrid.TreeGridColumnSizer.ResetAutoCalculationforAllColumns();
            this.treeGrid.TreeGridColumnSizer.Refresh();
        }

        /// <summary>
        /// Adds one element named by a path such as "Group/Node" or "Group/Node/Device" under the
        /// ROOT item. The group element is created when missing, and the new node or device is then
        /// looked up among the broker's current children and appended.
        /// </summary>
        private void NodesAdded(string elementName)
        {
            try
            {
                string errors = "";
                // An empty path only asks the util for the top-level elements; the resulting table
                // is not kept.
                if(string.IsNullOrEmpty(elementName))
                {
                    MQTTspB.GetChildrenElements(mqttUtilServer, elementName, true, true, true, out errors);
                    return;
                }

                // Tokens are split on "/" without dropping empty entries, so "Group/Node/" yields
                // three tokens with an empty device ID.
                string[] tokens = elementName.Split('/');

                // Reconnects the browse handle when it has dropped; a non-empty error text stops
                // the update.
                if (!MQTTspB.IsConnected(mqttUtilServer))
                {
                    errors = MQTTspB.Connect(mqttUtilServer);
                }

                if (!string.IsNullOrEmpty(errors))
                {
                    return;
                }

                // Example: "G1/N1" gives groupId "G1" and nodeId "N1" and counts as a node
                // addition; "G1/N1/D1" is a device addition; a single token only makes sure the
                // group element exists.
                bool isNodeIdElementAdded = tokens is not null && tokens.Length == 2;
                bool isDeviceIdElementAdded = tokens is not null && tokens.Length == 3;

                string groupId = tokens is not null && tokens.Length >= 1 ? tokens[0].Trim() : "";
                string nodeId = tokens is not null && tokens.Length >= 2 ? tokens[1].Trim() : "";
                string deviceId = tokens is not null && tokens.Length >= 3 ? tokens[2].Trim() : "";

                // The ROOT item is expected at index 0 of the grid's collection.
                if (this.treeGridViewModel.TreeGridObjects.Count < 1)
                {
                    return;
                }

                TreeGridObject rootObject = this.treeGridViewModel.TreeGridObjects[0];
                List<TreeGridObject> rootChildren = rootObject.Children.ToList();
                if (rootChildren is null)
                {
                    return;
                }

                // Expanded parents whose Address starts with the group name stop being polled by
                // the reader, since the group's subtree may be rebuilt; they return to the list
                // when expanded again.
                List<TreeGridObject> parentsAttributesToRequest = parentsWithAttributesToRequestRead.FindAll(x => x.Address.StartsWith( groupId, StringComparison.OrdinalIgnoreCase));

                if (parentsAttributesToRequest != null)
                {
                    foreach (TreeGridObject attributeParent in parentsAttributesToRequest)
                    {
                        lock (parentsWithAttributesToRequestRead)
                            parentsWithAttributesToRequestRead.Remove(attributeParent);
                    }
                }

                // Group names are matched ignoring case; node and device names below are matched
                // exactly.
                TreeGridObject groupIdElement = rootChildren.Find(x => String.Equals(x.Name, groupId, StringComparison.OrdinalIgnoreCase));

                if (groupIdElement is null)
                {
                    groupIdElement = new TreeGridObject(groupId, null, DateTime.MinValue, null, true, rootObject);
                    rootObject.Children.Add(groupIdElement);
                }

                List<TreeGridObject> children = GetChildrenElements(groupIdElement);
                if (children is null)
                {
                    // Display error in UI
                    return;
                }

                ObservableCollection<TreeGridObject> collectionOfNodeIds = groupIdElement.Children;
                List<TreeGridObject> nodeIdsOfGroup = groupIdElement.Children.ToList();

                // A node found among the broker's children is appended to the group even when an
                // item of that name is already shown.
                if (isNodeIdElementAdded)
                {
                    int nodeIdFound = children.FindIndex(x => string.Equals(x.Name, nodeId));
                    if (nodeIdFound >= 0)
                    {
                        // nodeIdsOfGroup is a snapshot copy, so adding to it does not change the tree.
                        // Only collectionOfNodeIds updates the grid.
                        nodeIdsOfGroup.Add(children[nodeIdFound]);
                        collectionOfNodeIds.Add(children[nodeIdFound]);
                    }

                    return;
                }
                else if (isDeviceIdElementAdded)
                {
                    // The index from the snapshot also addresses the live collection, because the
                    // snapshot was taken from it just above with the same order.
                    int nodeIdFound = nodeIdsOfGroup.FindIndex(x => string.Equals(x.Name, nodeId));
                    if (nodeIdFound < 0)
                    {
                        return;
                    }

                    TreeGridObject nodeIdGridObject = collectionOfNodeIds[nodeIdFound];
                    children = GetChildrenElements(nodeIdGridObject);
                    if (children is null)
                    {
                        // Display error in UI
                        return;
                    }

                    // Only the named device is appended; any other devices the node already shows
                    // stay as they are.
                    int deviceIdFound = children.FindIndex(x => string.Equals(x.Name, deviceId));
                    if (deviceIdFound >= 0)
                    {
                        nodeIdGridObject.Children.Add(children[deviceIdFound]);
                    }
                }
            }
            catch (Exception ex)
            {
                TException.Log(ex);
            }
        }

        /// <summary>
        /// Removes the node or device named by a "Group/Node" or "Group/Node/Device" path from the
        /// grid. An empty path, a single group token, or a group not shown leaves the tree
        /// unchanged.
        /// </summary>
        public void RemoveNodes(string elementName)
        {
            try
            {
                if(string.IsNullOrEmpty(elementName))
                {
                    return;
                }

                // The same path split and token rules as in NodesAdded.
                string[] tokens = elementName.Split('/');

                // Paths split as group/node or group/node/device.
                bool isNodeIdElementRemoved = tokens is not null && tokens.Length == 2;
                bool isDeviceIdElementRemoved = tokens is not null && tokens.Length == 3;

                string groupId = tokens != null && tokens.Length >= 1 ? tokens[0].Trim() : "";
                string nodeId = tokens != null && tokens.Length >= 2 ? tokens[1].Trim() : "";
                string deviceId = tokens != null && tokens.Length >= 3 ? tokens[2].Trim() : "";

                if (this.treeGridViewModel.TreeGridObjects.Count < 1)
                {
                    return;
                }

                TreeGridObject rootObject = this.treeGridViewModel.TreeGridObjects[0];
                List<TreeGridObject> rootChildren = rootObject.Children.ToList();
                if (rootChildren is null)
                {
                    return;
                }

                // Group names are matched ignoring case; node and device names are matched
                // exactly.
                TreeGridObject groupIdElement = rootChildren.Find(x => String.Equals(x.Name, groupId, StringComparison.OrdinalIgnoreCase));
                if (groupIdElement is null)
                {
                    return;
                }

                List<TreeGridObject> children = GetChildrenElements(groupIdElement);
                if (children is null)
                {
                    // Display error in UI
                    return;
                }

                ObservableCollection<TreeGridObject> collectionOfNodeIds = groupIdElement.Children;
                List<TreeGridObject> nodeIdsOfGroup = groupIdElement.Children.ToList();

                if (isNodeIdElementRemoved)
                {
                    int nodeIdFound = nodeIdsOfGroup.FindIndex(x => string.Equals(x.Name, nodeId));
                    if (nodeIdFound >= 0)
                    {
                        nodeIdsOfGroup.RemoveAt(nodeIdFound);
                        // The same index is valid in the live collection because the snapshot was
                        // copied from it in the same order.
                        collectionOfNodeIds.RemoveAt(nodeIdFound);
                    }

                    return;
                }
                else if (isDeviceIdElementRemoved)
                {
                    int nodeIdFound = nodeIdsOfGroup.FindIndex(x => string.Equals(x.Name, nodeId));
                    if (nodeIdFound < 0)
                    {
                        return;
                    }

                    // The device is looked up and removed among the node's displayed children, not
                    // among the broker's.
                    TreeGridObject nodeIdGridObject = collectionOfNodeIds[nodeIdFound];
                    int deviceIdFound = nodeIdGridObject.Children.ToList().FindIndex(x => string.Equals(x.Name, deviceId));
                    if (deviceIdFound >= 0)
                    {
                        nodeIdGridObject.Children.RemoveAt(deviceIdFound);
                    }
                }
            }
            catch (Exception ex)
            {
                TException.Log(ex);
            }
        }

        /// <summary>
        /// Strips the leading root level from a tree path. Example: "spBv1.0/GroupID/Node1" splits
        /// into three tokens, the first becomes "/", the join gives "//GroupID/Node1", and the two
        /// removals leave "GroupID/Node1". "spBv1.0" alone yields "", and an empty input would make
        /// the first Remove throw.
        /// </summary>
        private string GetNameWithoutRootElement(string originalName)
        {
            string name = originalName;
            // Empty entries are dropped, so doubled or leading separators do not shift the levels.
            string[] tokens = name.Split(new string[] { MQTTSPB_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 1)
            {
                tokens[0] = MQTTSPB_SEPARATOR;
                name = string.Join(MQTTSPB_SEPARATOR, tokens);
            }
            // The first removal drops one separator from the front; the second runs only when a
            // root token was replaced.
            name = name.Remove(0, MQTTSPB_SEPARATOR.Length);
            if (name.StartsWith(MQTTSPB_SEPARATOR))
            {
                name = name.Remove(0, MQTTSPB_SEPARATOR.Length);
            }

            return name;
        }

        /// <summary>
        /// Loads an expanded node's children from the broker and replaces its Children collection
        /// with them. A node that has at least one leaf child is added to the list polled by the
        /// value reader.
        /// </summary>
        private void TreeGrid_NodeExpanded(object sender, Syncfusion.UI.Xaml.TreeGrid.NodeExpandedEventArgs e)
        {
            var node = e.Node;
            if (node == null)
            {
                return;
            }

            // Check that event data is TreeGrid object
            var currentItem = node.Item as TreeGridObject;
            if (currentItem == null)
            {
                return;
            }

            // Children are fetched anew on every expand, so the grid shows the broker's current
            // structure rather than what was loaded earlier.
            List<TreeGridObject> childrenElements = GetChildrenElements(currentItem);
            if (childrenElements is null)
            {
                return;
            }

            /*
             * Check if any of children has attributes and then add curren TreeGridObject
             * to the parentWithAttributes to be read the variable in the backgroung.
             */
            bool parentWithAttributes = false;
            // A single leaf child is enough to register the parent for background reads.
            foreach (TreeGridObject child in childrenElements)
            {
                if (!child.IsBranch)
                {
                    parentWithAttributes = true;

                    break;
                }
            }

            // The Contains check keeps each parent in the list at most once.
            if (parentWithAttributes && !parentsWithAttributesToRequestRead.Contains(currentItem))
            {
                lock (parentsWithAttributesToRequestRead)
                    parentsWithAttributesToRequestRead.Add(currentItem);
            }

            // Replacing the whole collection drops any deeper children loaded before; they are
            // fetched again when their node is expanded.
            currentItem.Children = new ObservableCollection<TreeGridObject>(childrenElements);
        }

        /// <summary>
        /// Stops background reads for the collapsed branch by walking its displayed child nodes,
        /// see ParseChildNodes.
        /// </summary>
        private void TreeGrid_NodeCollapsed(object sender, Syncfusion.UI.Xaml.TreeGrid.NodeCollapsedEventArgs e)
        {
            var node = e.Node;
            if (node == null)
            {
                return;
            }

            // Check that event data is TreeGrid object
            var currentItem = node.Item as TreeGridObject;
            if (currentItem == null)
            {
                return;
            }

            // Remove node from being read in the backgroud once it has been collapsed.
            Syncfusion.UI.Xaml.TreeGrid.TreeNodes childNodes = node.ChildNodes;
            ParseChildNodes(childNodes);
        }

        /// <summary>
        /// Walks the displayed child nodes recursively. Each node with no child nodes of its own
        /// removes its parent from the polled list, so every expanded level below the collapsed
        /// node stops being read.
        /// </summary>
        private void ParseChildNodes(Syncfusion.UI.Xaml.TreeGrid.TreeNodes childNodes)
        {
            foreach (Syncfusion.UI.Xaml.TreeGrid.TreeNode child in childNodes)
            {
                TreeGridObject childGridObject = child.Item as TreeGridObject;
                if (childGridObject != null)
                {
                    if (child.HasChildNodes)
                    {
                        ParseChildNodes(child.ChildNodes);
                    }
                    else
                    {
                        // Several leaves share one parent; the first removes it and the Contains
                        // check skips the others.
                        if (parentsWithAttributesToRequestRead.Contains(childGridObject.Parent))
                        {
                            lock (parentsWithAttributesToRequestRead)
                                parentsWithAttributesToRequestRead.Remove(childGridObject.Parent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the children of a tree item from the broker as rows, leaving out excluded, hidden
        /// and deleted ones and sorting the rest by name, ignoring case. The list is empty when
        /// there is no handle, no connection or no table.
        /// </summary>
        private List<DataRow> GetChildrenElementsAsListOfRows(TreeGridObject treeGridObject)
        {
            List<DataRow> list = new List<DataRow>();

            if (this.mqttUtilServer is null)
            {
                return list;
            }

            // Each read also refreshes IsConnected, so a dropped browse link disables publishing
            // in the UI even when the publishing connection raised no event.
            this.IsConnected = MQTTspB.IsConnected(this.mqttUtilServer);
            if (!this.IsConnected)
            {
                return list;
            }

            string name = GetNameWithoutRootElement(treeGridObject.FullDisplayString);
            // The three true flags are the same ones NodesAdded passes; the error text is not
            // read.
            DataTable table = MQTTspB.GetChildrenElements(this.mqttUtilServer, name, true, true, true, out var error);

            if (table is null)
            {
                return list;
            }

            foreach (DataRow row in table.Rows)
            {
                // Rows the util marks as excluded, hidden or deleted are never shown or polled.
                if (TConvert.To<bool>(row["IsExcluded"]) ||
                    TConvert.To<bool>(row["IsHidden"]) ||
                    TConvert.To<bool>(row["IsDeleted"]))
                {
                    continue;
                }

                list.Add(row);
            }

            // Sorting by name, ignoring case, gives the grid the same order on every refresh; for
            // example "b" comes before "C".
            list.Sort((row1, row2) => string.Compare(TConvert.ToString(row1["Name"]),
                                                     TConvert.ToString(row2["Name"]), true));

            return list;
        }

        /// <summary>
        /// Raises PropertyChanged with the given property name; callers pass the name as text, so a
        /// misspelled name updates no binding.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
        #endregion
        #endregion
    }
}
