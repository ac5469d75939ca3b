using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using T.Library;

namespace MQTTspBSimulator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used for command line arguments.  Specifies that the application should start off minimized.
        /// </summary>
        private const String MINIMIZED = "/minimized";

        /// <summary>
        /// Used for command line arguments.  Specifies that the application should connect to the simulator, on startup.
        /// </summary>
        private const string CONNECT_ON_STARTUP = "/connectOnStartup";

        /// <summary>
        /// Used for command line arguments.  Specifies that the application should publish data, on startup.
        /// </summary>
        private const string SEND_DATA_ON_STARTUP = "/publishDataOnStartup";

        /// <summary>
        /// Used for command line arguments.  Specifies that the application should block its own configuration.
        /// </summary>
        private const string BLOCK_CONFIGURATION_FIELDS = "/blockConfigurationFields";

        /// <summary>
        /// Used for command line arguments.  Specifies the name of the configuration file used to load the simulator configuration
        /// </summary>
        private const string CONFIG = "/config:";

        /// <summary>
        /// Used for command line arguments.  Specifies the simulator configuration path
        /// </summary>
        private const string PATH = "/path:";

        /// <summary>
        /// Used for command line arguments.  Specifies a different broker URL to connect to.
        /// </summary>
        private const String BROKER_URL = "/brokerUrl:";

        /// <summary>
        /// Used for command line arguments.  Specifies a different broker port to connect to.
        /// </summary>
        private const String PORT = "/port:";

        /// <summary>
        /// Used for command line arguments.  Specifies a different user name to connect to the broker.
        /// </summary>
        private const String USERNAME = "/userName:";

        /// <summary>
        /// Used for command line arguments.  Specifies a different user password to connect to the broker.
        /// </summary>
        private const String PASSWORD = "/password:";

        /// <summary>
        /// Used for command line arguments.  Specifies a different SparkplugB groupID to publish data.
        /// </summary>
        private const string GROUP_ID = "/groupId:";

        /// <summary>
        /// Was encoutering problem with resolving the drivers path using the System.AppContext.BaseDirectory
        /// Handling the actual location of the DLL's in MQTTspBsimulator to resolve the issue.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {   
            // Start registering the dependency resolution.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The handler is attached before anything else runs so that assemblies needed by the
            // startup code below can be loaded from the folder above the executable.
            currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            // Start of the application.
            _Application_Startup(e.Args);
        }

        /// <summary>
        /// Parses the command-line switches, locates the configuration file, writes any overridden
        /// settings back into that file, and only then opens the main window. The main window
        /// therefore always reads the values the switches supplied.
        /// </summary>
        private void _Application_Startup(string[] args)
        {
            // Any exception here is logged and shown, and the application then shuts down, since
            // no window was opened.
            try
            {
                //  Configure the Application data common path.
                ProductPaths.PreparePaths(ProductInfo.ProductName, ProductInfo.FullVersionOutput);

                String config = String.Empty;
                String path = String.Empty;

                // Each "Started" flag records that a switch was actually given. Only those
                // settings overwrite the file, so a switch the user left out never resets a saved
                // value to the default shown here.
                bool brokerUrlStarted = false;
                String brokerUrl = "127.0.0.1";

                bool brokerPortStarted = false;
                int brokerPort = 1883;

                bool userNameStarted = false;
                String userName = String.Empty;

                bool passwordStarted = false;
                String password = String.Empty;

                // Configuration for Sparkplug.
                bool groupIdStarted = false;
                // If "/groupId:" is not given, this value is never used, because groupIdStarted
                // stays false.
                String groupId = "GroupID";

                // Default to a normal (not minimized) window, unless the user starts the application in the minimized mode, below.
                bool minimized = false;
                bool minimizedStarted = false;

                // Default to not connecting on startup.
                bool connectOnStartup = false;
                bool connectOnStartupStarted = false;

                // Default to not publishing on startup.
                bool publishDataOnStartup = false;
                bool publishDataOnStartupStarted = false;

                // Default to not blocking configuration changes.
                bool blockConfigurationFields = false;
                bool blockConfigurationFieldsStarted = false;


                if (args != null)
                {
                    // Every test below runs for every argument, so the order in which switches are
                    // given does not matter. If the same switch appears more than once, the last
                    // one wins.
                    for (int i = 0; i < args.Length; i++)
                    {
                        string arg = args[i];
                        if (!String.IsNullOrEmpty(arg))
                        {
                            // Leading and trailing spaces are trimmed before matching, so "
                            // /minimized " is still recognised. Switch names are matched without
                            // regard to case.
                            arg = arg.Trim();

                            if (StringsAreEqualIgnoreCase(arg, MINIMIZED))
                            {
                                minimized = true;
                                minimizedStarted = true;
                            }
                            if (StringsAreEqualIgnoreCase(arg, CONNECT_ON_STARTUP))
                            {
                                connectOnStartup = true;
                                connectOnStartupStarted = true;
                            }
                            if (StringsAreEqualIgnoreCase(arg, SEND_DATA_ON_STARTUP))
                            {
                                publishDataOnStartup = true;
                                publishDataOnStartupStarted = true;
                            }
                            if (StringsAreEqualIgnoreCase(arg, BLOCK_CONFIGURATION_FIELDS))
                            {
                                blockConfigurationFields = true;
                                blockConfigurationFieldsStarted = true;
                            }
                            // Switches that take a value are matched by prefix. The text after the
                            // colon is kept as the value, with any surrounding double quotes
                            // removed. For example, /config:"C:\a b\x.xml" gives C:\a b\x.xml.
                            if (StringStartsWithIgnoreCase(arg, CONFIG))
                            {
                                int index = CONFIG.Length;
                                config = arg.Substring(index);
                                config = config.Trim('\"');
                            }
                            // The path is joined directly to the file name with no separator
                            // added, so it must end with a directory separator. For example,
                            // /path:C:\cfg\ gives C:\cfg\MQTTspBSimulator.config.xml.
                            if (StringStartsWithIgnoreCase(arg, PATH))
                            {
                                int index = PATH.Length;
                                path = arg.Substring(index);
                                path = path.Trim('\"');
                            }
                            if (StringStartsWithIgnoreCase(arg, GROUP_ID))
                            {
                                var index = GROUP_ID.Length;
                                groupId = arg.Substring(index);
                                groupId = groupId.Trim('\"');
                                groupIdStarted = true;
                            }
                            if (StringStartsWithIgnoreCase(arg, BROKER_URL))
                            {
                                var index = BROKER_URL.Length;
                                brokerUrl = arg.Substring(index);
                                brokerUrl = brokerUrl.Trim('\"');
                                brokerUrlStarted = true;
                            }
                            if (StringStartsWithIgnoreCase(arg, USERNAME))
                            {
                                var index = USERNAME.Length;
                                userName = arg.Substring(index);
                                userName = userName.Trim('\"');
                                userNameStarted = true;
                            }
                            if (StringStartsWithIgnoreCase(arg, PASSWORD))
                            {
                                var index = PASSWORD.Length;
                                password = arg.Substring(index);
                                password = password.Trim('\"');
                                passwordStarted = true;
                            }
                            // A port that cannot be parsed falls back to 1883 rather than failing.
                            // It still counts as given, so 1883 is then written to the file. For
                            // example, /port:abc saves 1883.
                            if (StringStartsWithIgnoreCase(arg, PORT))
                            {
                                var index = PORT.Length;
                                var tempPort = arg.Substring(index);
                                tempPort = tempPort.Trim('\"');
                                try
                                {
                                    brokerPort = int.Parse(tempPort);
                                }
                                catch
                                {
                                    brokerPort = 1883;
                                }
                                brokerPortStarted = true;
                            }
                        }
                    }
                }

                // The file is looked for in this order: an explicit /config: file that exists,
                // then the /path: folder, then the common tools settings folder, and finally the
                // application base directory.
                bool configFileFound = !String.IsNullOrEmpty(config) && File.Exists(config);

                //  Detect the config file if the user has specified the path.
                if (!configFileFound)
                {

                    if (!String.IsNullOrEmpty(path) && File.Exists(path + @"MQTTspBSimulator.config.xml"))
                    {
                        config = path + @"MQTTspBSimulator.config.xml";
                        configFileFound = true;
                    }
                }

                //  Detect the config file in the new common folder structure.
                if(!configFileFound)
                {
                    if(File.Exists(ProductPaths.ToolsSettings + @"MQTTspBSimulator.config.xml"))
                    {
                        config = ProductPaths.ToolsSettings + @"MQTTspBSimulator.config.xml";
                        configFileFound = true;
                    }
                }

                //  If we are unable to load the path specified, use the working directory instead.
                if (!configFileFound)
                {
                    // This last fallback is marked as found without checking that the file exists.
                    // ParseXmlConfigurationFile then decides how a missing file is handled.
                    config = System.AppContext.BaseDirectory + @"MQTTspBSimulator.config.xml";
                    configFileFound = true;
                }

                Classes.XmlParser.SimulatorConfigFile simulatorConfigFile = Classes.SimulationHelper.ParseXmlConfigurationFile(config);
                // When parsing returns null, no overrides are applied and nothing is saved, but
                // the main window is still opened with the same path.
                if (simulatorConfigFile != null)
                {

                    if (blockConfigurationFieldsStarted)
                    {
                        simulatorConfigFile.SimulatorControl.BlockConfigurationFields = blockConfigurationFields;
                    }

                    if (minimizedStarted)
                    {
                        simulatorConfigFile.SimulatorControl.Minimized = minimized;
                    }

                    if (connectOnStartupStarted)
                    {
                        simulatorConfigFile.SimulatorControl.ConnectOnStartup = connectOnStartup;
                    }

                    if (publishDataOnStartupStarted)
                    {
                        simulatorConfigFile.SimulatorControl.PublishDataOnStartup = publishDataOnStartup;
                    }

                    if (groupIdStarted)
                    {
                        simulatorConfigFile.PayloadSettings.GroupID.Name = groupId;
                    }

                    if (brokerPortStarted)
                    {
                        simulatorConfigFile.ConnectionParameters.BrokerPort = brokerPort;
                    }

                    if (userNameStarted)
                    {
                        simulatorConfigFile.ConnectionParameters.UserName = userName;
                    }

                    if (passwordStarted)
                    {
                        simulatorConfigFile.ConnectionParameters.Password = password;
                    }

                    if (brokerUrlStarted)
                    {
                        simulatorConfigFile.ConnectionParameters.BrokerUrl = brokerUrl;
                    }

                    // The file is saved even when no switch was given, so every start rewrites the
                    // configuration file. Switch values persist into later starts that run without
                    // them.
                    simulatorConfigFile.SaveXmlConfigurationFile();
                }

                MainWindow window = new MainWindow(config);
                window.Show();
            }
            catch (Exception ex)
            {
                TException.Log(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
        
        /// <summary>
        /// Resolves a failed assembly load by looking for "&lt;simple name&gt;.dll" one folder
        /// above the executable's folder. For example, an exe in C:\App\bin\ loads
        /// C:\App\bin\..\Foo.dll for the assembly "Foo, Version=…".
        /// </summary>
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                //get assembly name
                if (!String.IsNullOrEmpty(args.Name))
                {
                    // The full assembly name is "Name, Version=…, Culture=…, PublicKeyToken=…".
                    // Only the simple name before the first comma is used to build the file name.
                    string[] arrParam = args.Name.Split(',');
                    //resource assemblies are not resolved here
                    if (arrParam[0].EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    string modulePath = Process.GetCurrentProcess().MainModule.FileName;
                    // This keeps everything up to and including the last directory separator. For
                    // example, C:\App\bin\Sim.exe becomes C:\App\bin\.
                    string programFolderPath = modulePath.Remove(modulePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    return System.Reflection.Assembly.LoadFrom(programFolderPath + @".." + Path.DirectorySeparatorChar + arrParam[0] + @".dll");
                }
            }
            catch
            {
                //no process path at  App.CurrentDomain_AssemblyResolve
            }
            // Returning null tells the runtime the assembly could not be resolved here, and the
            // original load failure is then raised.
            return null;
        }

        /// <summary>
        /// Compares the two strings and returns true, if they are the same, irrespective of the string case.
        /// </summary>
        /// <param name="str1">First string to compare.</param>
        /// <param name="str2">Second string to comapre.</param>
        /// <returns>true, if the two strings are equal, irrespective of the string case.
        /// False otherwise.</returns>
        private bool StringsAreEqualIgnoreCase(String str1, String str2)
        {
            return String.Equals(str1, str2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if the specified string starts with the specified string, irrespective of the string case.
        /// </summary>
        /// <param name="str1">String to be compared.  Should be long enough to start with the str2.</param>
        /// <param name="str2">String to compare the str1 with.</param>
        /// <returns>True, if str1 starts with str2, false otherwise.</returns>
        private bool StringStartsWithIgnoreCase(String str1, String str2)
        {
            // str1 must not be null. The only caller checks for that before calling.
            return str1.StartsWith(str2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ensures that the directory, specified by its fully-qualified name, exists.
        /// </summary>
        /// <param name="directoryName">The fully-qualified name of the directory to check for existence and create, if it does not already exist.</param>
        public void EnsureDirectoryExists(String directoryName)
        {
            // Ensure that the directory exists - if it does not, create it.
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
        }
    }
}
