/*
 * Runs a web UI as a Windows service. Logging is set up first from a config file beside the
 * executable, and unhandled exceptions are routed into that log. A WebUIService is then built with
 * a fixed port 59234 prefix, the root virtual path and the "web" folder next to the assembly, and
 * is handed to ServiceBase.Run.
 */
using System;
using System.Reflection;
using System.ServiceProcess;

using log4net;
using log4net.Config;
using log4net.Util;

using Velvarel.Core.FS;
using Velvarel.Core.Web;

namespace Velvarel.Node.Web
{
	public class Program
	{
		[LoaderOptimization(LoaderOptimization.MultiDomain)]
		public static int Main(string[] args)
		{
			// Logging is configured first so that the exception handler and the startup message
			// below write through a configured logger.
			ConfigureLogging();
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventHandler;

			string prefix = string.Format("http://*:{0}/", 59234);
			string uiLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "web");
			var di = new DirectoryInfo(uiLocation);

			log.InfoFormat("Starting the web server at {0} on '{1}'.", prefix, di.FullName);

			var service = new WebUIService(prefix, "/", di.FullName);
			var servicesToRun = new ServiceBase[] { service };
			// ServiceBase.Run blocks until the service stops, so the return of 0 only happens
			// after service exit.
			ServiceBase.Run(servicesToRun);

			return 0;
		}

		private static readonly ILog log = LogManager.GetLogger(typeof(Program));

		static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
		{
			// A terminating exception logs as "Caught an unhandled terminating exception:" with
			// the exception text on the next line.
			log.ErrorFormat("Caught an unhandled {0} exception:{1}", e.IsTerminating ? "terminating" : string.Empty, Environment.NewLine + e.ExceptionObject);
		}

		static void ConfigureLogging()
		{
			string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// These context properties are set before configuration so that the config file can
			// refer to them when its appenders are built.
			log4net.GlobalContext.Properties["LogFilePath"] = Path.Combine(assemblyPath, Path.Combine("logs", "raltazo.log"));
			log4net.GlobalContext.Properties["LogConfigFilePath"] = Path.Combine(assemblyPath, "raltazo.log.config");
			// ConfigureAndWatch also reloads the logging setup whenever this config file changes.
			XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(Path.Combine(assemblyPath, "raltazo.log.config")));
		}
	}
}
