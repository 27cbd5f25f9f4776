/*
 * Starts the zenravex service process. Logging is configured first, from a config file beside the
 * executable, and an unhandled-exception logger is attached. Then a SyncService is handed to
 * ServiceBase.Run, which blocks until the service ends, and the using block disposes it afterward.
 */
using System;
using System.IO;
using System.ServiceProcess;
using log4net;
using log4net.Config;

using Velvarel.Core.FS;

using FileInfo = System.IO.FileInfo;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Sync
{
    public class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        public static int Main()
        {
            ConfigureLogging();

            // Unhandled exceptions are only logged here, with "terminating" added when the runtime
            // is about to end the process.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventHandler;
            using (var service = new SyncService())
            {
                ServiceBase.Run(service);
            }
            return 0;
        }

        static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Log.ErrorFormat("Caught an unhandled {0} exception:{1}", e.IsTerminating ? "terminating" : string.Empty, Environment.NewLine + e.ExceptionObject);
        }

        private static void ConfigureLogging()
        {
            var directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // LogFilePath is set before the XML config is loaded, so the config can see it; the
            // log goes to logs/zenravex.log beside the assembly.
            GlobalContext.Properties["LogFilePath"] = Path.Combine(directory, Path.Combine("logs", "zenravex.log"));
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(directory, "zenravex.log.config")));
        }
    }
}
