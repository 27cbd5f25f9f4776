/*
 * Runs inside the AppDomain that hosts the ASP.NET application and is called from another domain.
 * Configure sends unhandled exceptions to the log, and ConfigureLogging sets up log4net and trace
 * listeners. Each ProcessRequest gives ASP.NET a worker request built over the caller's context.
 * As a MarshalByRefObject with no lifetime lease, the object stays reachable across the domain
 * boundary for as long as that domain lives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Hosting;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace Velvarel.Core.Web
{
    /// <summary>
    /// Lives in the AppDomain ApplicationManager hosts the ASP.NET application in
    /// and runs the requests AspNetServer hands it.
    /// </summary>
    public class AspNetApplication : MarshalByRefObject, IRegisteredObject
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AspNetApplication));

        public void Configure()
        {
            // The message includes "terminating" only when the runtime is ending the process;
            // otherwise the word is left out.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                log.ErrorFormat("Caught an unhandled {0} exception in the ASP.NET application:{1}",
                    e.IsTerminating ? "terminating" : string.Empty, Environment.NewLine + e.ExceptionObject);
        }

        public void ConfigureLogging(string logFilePath, string logConfigFilePath, TraceListener[] listeners,
            IAppender[] appenders)
        {
            // These are set before either configuration runs, so a configuration that refers to
            // these global properties sees their values.
            GlobalContext.Properties["LogFilePath"] = logFilePath;
            GlobalContext.Properties["LogConfigFilePath"] = logConfigFilePath;
            // Appenders passed in take precedence, and the file is watched only when no appenders
            // are given; with neither, log4net is not configured here.
            if (appenders != null)
                BasicConfigurator.Configure(appenders);
            else if (logConfigFilePath != null)
                XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfigFilePath));

            if (listeners != null)
                Trace.Listeners.AddRange(listeners);
        }

        public void ProcessRequest(AspNetHttpContext context)
        {
            HttpRuntime.ProcessRequest(new AspNetWorkerRequest(context, context.Path));
        }

        public void Stop(bool immediate)
        {
            // Unregistering tells the hosting environment that this object has finished stopping,
            // whether or not the stop is immediate.
            HostingEnvironment.UnregisterObject(this);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting proxy never expires, however long it goes between
            // requests.
            return null;
        }
    }
}
