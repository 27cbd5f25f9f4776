/*
 * Entry point that uploads the node's logs once and exits. It reads an optional node config path
 * and log directory from the arguments and sets up log4net. It refuses to run if another instance
 * holds either the named mutex or a lock file beside the executable. It then loads node settings
 * from the first config file found, builds the cloud control and upload clients, deletes matching
 * old logs beside the executable and runs a single LogUploader pass.
 */
namespace Velvarel.Node.LogUploader
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Velvarel.Control.Client;
    using Velvarel.Core.FS;
    using log4net;
    using log4net.Config;
    using File = Velvarel.Core.FS.File;
    using FileInfo = System.IO.FileInfo;
    using FS = Velvarel.Core.FS;
    using Path = Velvarel.Core.FS.Path;

    public static class Program
    {
        /// <summary>
        /// Set from args[0] and left null when no arguments are given. It is the first location
        /// ReadNodeSettingsFromConfigFile tries.
        /// </summary>
        private static string nodeConfigFilePath;
        private static string logDirectoryPath;
        /// <summary>
        /// Held in static fields so the mutex and the locked stream stay referenced until the
        /// process exits, keeping the instance guard in place for the whole run.
        /// </summary>
        private static Mutex appMutex;
        private static FileStream instanceLock;

        public static void Main(string[] args)
        {
            // args[0] is the node config file and args[1] the directory to upload from. Without
            // args[1], the directory defaults to a logs folder beside the executable.
            if (args.Length > 0)
            {
                nodeConfigFilePath = args[0];
            }

            if (args.Length > 1)
            {
                logDirectoryPath = args[1];
            }
            else
            {
                logDirectoryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
            }

            // Logging is configured first so that the guard and settings messages below are
            // written.
            ConfigureLogging();
            log.InfoFormat("LogUploader.exe started");

            // Attach a handler to monitor exception: catching any missed exceptions.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventHandler;

            // Check if another instance of LogUploader is running, exit with error if that is the case.
            bool isNotAlreadyRunning;
            // The out flag is false when another process already holds the mutex, and && then
            // skips LockInstance, so no lock file is opened.
            appMutex = new Mutex(true, "LogUploader", out isNotAlreadyRunning);
            isNotAlreadyRunning = isNotAlreadyRunning && LockInstance();

            if (!isNotAlreadyRunning)
            {
                log.Warn("Another instance is already running. Exit and do nothing.");
                return;
            }

            var nodeSettings = ReadNodeSettingsFromConfigFile();
            if (nodeSettings == null)
            {
                log.WarnFormat("Failed to load settings");
                return;
            }

            var cloudControlClient = new CloudControlClient(nodeSettings.ServerAddress, nodeSettings.NodeId, nodeSettings.SecretKey);
            ILogUploaderClient logUploaderClient = new LogUploaderClient();
            var logUploader = new LogUploader(cloudControlClient, logUploaderClient, logDirectoryPath);

            // This scans the executable's own folder, not logDirectoryPath, so the two differ when
            // a custom log directory is passed. Matches are deleted before the upload pass.
            foreach (var logFile in FS.Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.log.??", SearchOption.TopDirectoryOnly))
            {
                FileSystemUtil.SafeDeleteFile(logFile);
                log.InfoFormat("Old log file {0} was deleted", logFile);
            }

            logUploader.Run();
            log.InfoFormat("LogUploader.exe finished");
        }

        private static void ConfigureLogging()
        {
            // Because loguploader log4net needs context properties (log file path property) to be set, make log4net use a configuration object to set up the file path.
            // Configure logging
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // These paths always sit under the logs folder beside the executable, whatever
            // directory args[1] names, so log4net output and the upload source coincide only in
            // the default case.
            log4net.GlobalContext.Properties["loguploaderLogFile"] = Path.Combine(assemblyLocation, Path.Combine("logs", "loguploader.log"));
            log4net.GlobalContext.Properties["velvarelsyncLogFile"] = Path.Combine(assemblyLocation, Path.Combine("logs", "velvarelsync.log"));
            log4net.GlobalContext.Properties["velvarelcontribLogFile"] = Path.Combine(assemblyLocation, Path.Combine("logs", "velvarelcontrib.log"));
            log4net.GlobalContext.Properties["velvarelupdaterLogFile"] = Path.Combine(assemblyLocation, Path.Combine("logs", "velvarelupdater.log"));
            log4net.GlobalContext.Properties["velvarelconfigLogFile"] = Path.Combine(assemblyLocation, Path.Combine("logs", "velvarelconfig.log"));

            // ConfigureAndWatch reloads the configuration when the file changes, reusing the
            // context properties set above.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(assemblyLocation, "LogUploader.log.config")));
        }

        // Named mutexes are per process on Mono: a lock on a file beside the exe keeps a second instance out.
        private static bool LockInstance()
        {
            // OpenOrCreate with ReadWrite sharing lets every instance open the file; exclusion
            // comes only from the byte-range lock below.
            instanceLock = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LogUploader.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            try
            {
                // Locks the first byte, so a second process trying the same range gets IOException
                // and is turned away. The stream is never closed, so the lock lasts until the
                // process exits.
                instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; when IsTerminating is true, the runtime still terminates after this
            // returns.
            log.ErrorFormat("Caught an unhandled {0} exception:{1}", e.IsTerminating ? "terminating" : string.Empty, Environment.NewLine + e.ExceptionObject);
        }

        private static NodeSettings ReadNodeSettingsFromConfigFile()
        {
            // Candidates are tried in order: the args[0] path, node.config beside the executable,
            // then node.config in the current directory. The first file that exists wins even if
            // it lacks the node section.
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string configFile = Path.Combine(Path.GetDirectoryName(assemblyLocation), "node.config");
            string currentDirFile = Path.Combine(Environment.CurrentDirectory, "node.config");

            string configFileUsed = null;

            Configuration config = null;
            NodeSettings settings = null;

            if (File.Exists(nodeConfigFilePath))
            {
                log.DebugFormat("Loading configuration from '{0}'.", nodeConfigFilePath);

                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = nodeConfigFilePath };
                config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                configFileUsed = nodeConfigFilePath;
            }
            else if (File.Exists(configFile))
            {
                log.DebugFormat("Loading configuration from '{0}'.", configFile);

                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFile };
                config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                configFileUsed = configFile;
            }
            else if (File.Exists(currentDirFile))
            {
                log.DebugFormat("Loading configuration from '{0}'.", currentDirFile);

                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = currentDirFile };
                config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                configFileUsed = currentDirFile;
            }
            else
            {
                // The warning names only the two default locations, not the args[0] path.
                log.WarnFormat("Could not load configuration file from '{0}' or '{1}'. Please run the configuration tool.", configFile, currentDirFile);
            }

            if (config != null)
            {
                // The as cast yields null both when the section is absent and when it has another
                // type, and Main exits on null.
                settings = config.GetSection("node") as NodeSettings;

                if (settings == null)
                {
                    log.FatalFormat("Invalid configuration file at '{0}': Missing '{1}' section.", configFileUsed, "node");
                }
            }

            return settings;
        }

        private static ILog log = LogManager.GetLogger(typeof(Program));
    }
}
