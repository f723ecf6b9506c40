/*
 * Starts a local HTTP service from command-line switches. Main rejoins the process arguments into
 * one quoted string, and Utils.GetArgumentsFromCommandline turns that string into a name-to-value
 * collection. Only the startService action does further work. For that action Main may override
 * the management URI, sets the OS name, and builds two DatalakeLocalHost instances on the same
 * port and session id. It then points the logger at the working folder and blocks forever.
 * Parameters is a typed view of the same switches, filled by reflection in Parse.
 */
using System;
using System.Collections.Specialized;
using System.Linq;


namespace DataLakeConsoleAppDotNet
{
    /// <summary>
    /// Every public field is a possible switch, keyed by its exact name after the leading dash, so
    /// -trackId abc sets trackId to abc. Fields with no matching switch keep the defaults shown
    /// here: false, 0 or null.
    /// </summary>
    public class Parameters
    {
        public bool isBlobStorage = false;
        public string trackId;
        public string userName;
        public int offset = 0;
        public int length = 0;
        public bool replaceIfExists = false;
        public string aclPath;
        public string action;
        public string detailsOutputPath;
        public string tenantId;
        public string credentialAction;

        public string credentialToken;

        public string subscriptionId;

        public string resourceGroupName;

        public string accountName;

        public string jobName;

        public string scriptPath;

        public string scriptContent;

        public string runtimeVersion;

        public string priority;

        public string degreeOfParallelism;

        public string workingFolder;

        public string forceRefresh;

        /// <summary>
        /// Parse sends both int and int? through int.Parse, so port stays null only when the switch
        /// is absent.
        /// </summary>
        public int? port;

        public string machineId;

        //METADATA
        public string metadataAction;
        //Jobs
        public string jobAction;
        //LocalRunNewTokenValue
        public string localRunServer;
        //StorageUpgrade
        public string storageName;
        public string storageAction;
        public string containerName;
        //Catalog Actions
        public string datalakePath;
        public int? listSize;
        public string continueBrowse;
        public string go;
        //------Download
        public string localPath;
        public string uuid;
        //----Query-------
        public string select;
        public int? top;
        public string filter;
        //--For Database,Schemas,Tables
        public string databaseName;
        public string schemaName;
        public string tableName;
        //--For Assemblies
        public string assemblyName;
        public string assemblyPath;
        //--For DropTables
        public string folderPath;
        //--For AddAssembly
        public string dependencies;
        public string resources;
        //--For DropAssembly etc
        public string credentialName;
        public string externalDataSourceName;
        public string tableValuedFunctionName;
        public string procedureName;
        public string viewName;
        public string tableTypeName;
        public string partitionName;
        public string statisticsName;

        /// <summary>
        /// Fills only public fields whose names match a key exactly, case-sensitive. A value that
        /// fails to parse throws ArgumentException naming the field.
        /// </summary>
        public static Parameters Parse(NameValueCollection args)
        {
            var result = new Parameters();
            var type = result.GetType();
            var fields = type.GetFields().Where(feild => feild.IsPublic);
            foreach (var f in fields)
            {
                try
                {
                    Type t = f.FieldType;
                    // If a switch was given twice, the collection joins both values with a comma.
                    // For example, -offset 1 -offset 2 yields "1,2", which int.Parse rejects and
                    // Parse then reports as invalid.
                    if (args.AllKeys.Any(k => k.Equals(f.Name)))
                    {
                        // Only int, int? and bool are converted, and every other field here is a
                        // string that takes the raw text.
                        if (t == typeof(int) || t == typeof(int?))
                        {
                            f.SetValue(result, int.Parse(args[f.Name]));
                        }
                        else if (t == typeof(Boolean))
                        {
                            // A flag given without a value was stored as "true" by
                            // GetArgumentsFromCommandline, so -replaceIfExists alone parses to
                            // true here.
                            f.SetValue(result, bool.Parse(args[f.Name]));
                        }
                        else
                        {
                            f.SetValue(result, args[f.Name]);
                        }
                    }
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format("Invalid value for {0} : {1}", f.Name, args[f.Name]));
                }
            }
            return result;
        }
    }

    class Program
    {
        /// <summary>
        /// The hosts are held in static fields for the life of the process, while the main thread
        /// sleeps.
        /// </summary>
        private static DatalakeLocalHost _host;
        private static DatalakeLocalHost _hostShadow;

        /// <summary>
        /// Rebuilds one string from args so ParseArguments can split it again; each argument is
        /// quoted, so a value containing spaces stays one token.
        /// </summary>
        static void Main(string[] args)
        {
            string commandLine = "";
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is wrapped in quotes and followed by a space, so args {-port,
                // 8080} becomes "-port" "8080" with a trailing space that ParseArguments trims.
                commandLine = commandLine + "\"" + args[i] + "\" ";
            }
            NameValueCollection results;
            // A non-null return is the error text. An empty argument becomes an empty token, which
            // makes the parser return "Invalid command".
            var errorMessage = Utils.GetArgumentsFromCommandline(commandLine, out results);
            if (errorMessage != null)
            {
                throw new ArgumentException(errorMessage);
            }

            string baseAddress;
            string baseAddressShadow;

            baseAddress = string.Format("http://localhost:{0}/DataLake/", results["port"]);
            baseAddressShadow = string.Format("http://127.0.0.1:{0}/DataLake/", results["port"]);

            // Any other action, or none, falls through, and the process ends once parsing is done.
            if ("startService".Equals(results["action"]))
            {
                if (results["managementUri"] != null)
                {
                    // Constants.managementUri keeps its prior value unless -managementUri is
                    // given.
                    Constants.managementUri = results["managementUri"];
                }
                try
                {
                    // The OS name is stored before the hosts are built, and Utils.OpenUrl later
                    // picks its fallback launcher from it.
                    DatalakeLocalHost.OS = results["os"];
                    _host = new DatalakeLocalHost(baseAddress, results["sessionId"]);
                    _hostShadow = new DatalakeLocalHost(baseAddressShadow, results["sessionId"]);
                    Logger.Instance.SetLogDirPath(results["workingFolder"]);
                }
                catch (Exception ex)
                {
                    // When building a host fails with an access-denied message, the error is
                    // replaced by one naming the netsh urlacl command for baseAddress. All other
                    // failures propagate unchanged.
                    if (ex.Message.Contains("Access is denied"))
                    {
                        throw new Exception(string.Format("Please run command as administrator:' netsh http add urlacl url={0} user=Everyone ' ", baseAddress));
                    }
                    throw;
                }

                // Serves until -action exit ends the process.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
