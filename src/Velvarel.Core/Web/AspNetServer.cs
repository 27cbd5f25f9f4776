/*
 * Serves HTTP requests by forwarding each one to an ASP.NET application that is created on demand
 * through ApplicationManager, under the listener prefix as its application id. ProcessRequest
 * calls GetOrCreateApplication, which builds the application on first use. CreateApplication then
 * configures it and its logging. Stop shuts the application down under the same lock on
 * applicationManager, so a later request builds a new one.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Web.Hosting;
using log4net;
using log4net.Util;

namespace Velvarel.Core.Web
{
    public class AspNetServer : HttpListenerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AspNetServer));
        private ApplicationManager applicationManager;
        private string physicalDir;
        private string prefix;
        private string virtualDir;

        public AspNetServer(string prefix, string vdir, string pdir)
        {
            virtualDir = vdir;
            physicalDir = pdir;
            this.prefix = prefix;
            Listener.Prefixes.Add(prefix);
            Listener.IgnoreWriteExceptions = true;
            Listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            // This manager instance is also the lock object that serializes creating, looking up
            // and shutting down the application.
            applicationManager = ApplicationManager.GetApplicationManager();
        }

        public void ConfigureLogging()
        {
            // GetObject returns null until CreateApplication has run for this prefix, and then
            // there is nothing to configure.
            var app = applicationManager.GetObject(prefix, typeof(AspNetApplication)) as AspNetApplication;
            if (app == null) return;

            TraceListener[] listeners = null;
            // Off Mono, a snapshot of the current Trace listeners is handed to the application; on
            // Mono, null is passed instead.
            if (!MonoUtil.IsRunningOnMono)
            {
                listeners = new TraceListener[Trace.Listeners.Count];
                Trace.Listeners.CopyTo(listeners, 0);
            }

            // Both paths come from log4net GlobalContext properties; a missing or non-string value
            // arrives as null.
            app.ConfigureLogging(GlobalContext.Properties["LogFilePath"] as string,
                GlobalContext.Properties["LogConfigFilePath"] as string, listeners, null);
        }

        public override void Start()
        {
            base.Start();
            log.InfoFormat("ASP.NET started listening on {0}. V = {1}, P = {2}", prefix, virtualDir, physicalDir);
        }

        public override void Stop()
        {
            // This uses the same lock as GetOrCreateApplication, so shutdown cannot overlap
            // application creation, and it only shuts down an application that exists.
            lock (applicationManager)
                if (applicationManager.GetObject(prefix, typeof(AspNetApplication)) != null)
                    applicationManager.ShutdownApplication(prefix);
            base.Stop();
            log.InfoFormat("ASP.NET server stopped listening on {0}.", prefix);
        }

        protected override void ProcessRequest(HttpListenerContext context)
        {
            AspNetApplication app = GetOrCreateApplication();
            app.ProcessRequest(new AspNetHttpContext(context));
        }

        private AspNetApplication CreateApplication()
        {
            log.InfoFormat("Compiling and loading ASP.NET application at {0}. V = {1}, P = {2}", prefix, virtualDir,
                physicalDir);
            if (!MonoUtil.IsRunningOnMono)
            {
                // This fetches an internal System.Web type by name and creates it for this prefix.
                // Each listed assembly's full name and file location is then registered on it
                // through a non-public instance method.
                Type bmhType = typeof(System.Web.HttpRuntime).Assembly.GetType("System.Web.Compilation.BuildManagerHost");
                var bmh = applicationManager.CreateObject(prefix, bmhType, virtualDir, physicalDir, false, true);
                var asmTypes = new[] { typeof(LogManager), typeof(OverlayId), typeof(AspNetApplication) };
                foreach (Type type in asmTypes)
                {
                    bmhType.InvokeMember(
                        "RegisterAssembly",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                        null,
                        bmh,
                        new object[] { type.Assembly.FullName, type.Assembly.Location }
                    );
                }
            }

            // With failIfExists false and throwOnError true, an existing object is reused and a
            // failure throws.
            var app = (AspNetApplication)applicationManager.CreateObject(prefix, typeof(AspNetApplication),
                virtualDir, physicalDir, false, true);
            app.Configure();
            // This must follow CreateObject, because ConfigureLogging looks the application up
            // again by prefix.
            ConfigureLogging();
            return app;
        }

        private AspNetApplication GetOrCreateApplication()
        {
            AspNetApplication app;
            // Looking up and creating under one lock means concurrent first requests build only
            // one application.
            lock (applicationManager)
                app = (AspNetApplication)applicationManager.GetObject(prefix, typeof(AspNetApplication))
                    ?? CreateApplication();
            return app;
        }
    }
}
