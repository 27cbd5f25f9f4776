/*
 * Entry point that configures log4net from a file beside the executable and logs any unhandled
 * exception. It then runs the contribution service under the service framework until it stops,
 * disposes it and returns 0.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Config;
using log4net.Util;

using Velvarel.Core;

using IO = Velvarel.Core.FS;

namespace Velvarel.Storage.Node
{
    public static class Program
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Program));
        
        public static int Main()
        {
            ConfigureLogging();
            
            log.Info("Contemplating startup");

            // Registered before the service is built, so exceptions from its constructor or from
            // other threads are logged.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventHandler;

            //Environment.UserInteractive will be local to our domain (which will always be running as LocalSystem)
            //don't use it.
            using (var service = new Contribution.ContributionService())
            {
                ServiceBase.Run(service);
            }
            return 0;
        }

        private static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // IsTerminating adds the word "terminating"; otherwise the placeholder is empty.
            log.ErrorFormat("Caught an unhandled {0} exception:{1}", e.IsTerminating ? "terminating" : string.Empty, Environment.NewLine + e.ExceptionObject);
        }

        private static void ConfigureLogging()
        {
            string path = IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Set before configuring, so the config file can place the log at logs/pelbevia.log
            // under the executable's directory.
            GlobalContext.Properties["LogFilePath"] = IO.Path.Combine(path, IO.Path.Combine("logs","pelbevia.log"));
            // ConfigureAndWatch reloads the configuration when the file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(IO.Path.Combine(path, "pelbevia.log.config")));
        }
    }
}
