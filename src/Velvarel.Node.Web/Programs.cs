/*
 * Plugs the web site into ASP.NET as an HTTP module. Each Init sets up log4net, counts the
 * instance, registers an IPC remoting client channel, registers the routes once per process and
 * hooks a per-request culture setup. Route registration is shared through static fields and a
 * lock, and the instance counter lets only the last Dispose unregister the remoting channels.
 * Routes maps the root, named controller actions and a final catch-all to the error page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using log4net;
using log4net.Config;
using log4net.Util;
using RestfulRouting;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Node.Web.Controllers;
using FileInfo = System.IO.FileInfo;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Web
{
    public class Module : IHttpModule
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Module));
        /// <summary>
        /// These two guard RouteTable.Routes, which is process-wide and would otherwise be filled
        /// again by every module instance.
        /// </summary>
        private static readonly object routesLock = new object();
        private static bool routesRegistered;
        private static int instanceCount;

        public class Routes : RouteSet
        {
            public Routes()
            {
                // Both default.aspx and the empty path run HomeController.Index with an empty
                // string.
                Map("default.aspx").To<HomeController>(c => c.Index(string.Empty));
                Map("").To<HomeController>(c => c.Index(string.Empty));

                Resources<HomeController>(() =>
                {
                    Collection(m =>
                    {
                        m.Get("Login");
                        m.Get("LoginRegistration");
                        m.Get("LoginWelcomeBack");
                        m.Post("LoginPost");
                        m.Post("LoginCheck");
                        m.Post("LoginRegister");
                        m.Get("Logout");
                        m.Get("ConfigureNode");
                        m.Post("ConfigureNodePost");
                        m.Post("ApplySettings");
                        m.Get("Eula");
                        m.Post("EulaPost");
                        m.Get("GetMetrics");
                    });
                    // Removes those three standard resource actions, leaving the other defaults
                    // next to the named ones above.
                    Except("new", "edit", "destroy");
                });

                Resources<ConfigurationController>(() =>
                {
                    Collection(m =>
                    {
                        m.Get("General");
                        m.Get("Environment");
                        m.Get("Folders");
                        m.Post("PostFolders");
                        m.Get("NetworkSettings");
                        m.Get("ContributionSettings");
                        m.Get("FooterStats");
                        m.Post("PostGeneral");
                        m.Post("PostEnvironment");
                        m.Post("PostNetworkSettings");
                        m.Post("PostContributionSettings");
                        m.Post("PerformanceEstimate");
                        m.Post("ExcessStorage");
                        m.Post("TestPort");
                        m.Post("CreatePortMapping");
                        m.Get("Directories");
                        m.Post("CreateDirectory");
                        m.Post("Save");
                    });
                    // Keeps only index from the standard actions, so this controller is reached
                    // through index and the named actions.
                    Only("index");
                });

                Resources<DiagnosticsController>(() =>
                {
                    Collection(m =>
                    {
                        m.Get("GetMetrics");
                    });
                    Only("index");
                });

                // The catch-all is mapped last, so any URL not matched by the routes above goes to
                // the error page.
                Map("{*url}").To<ErrorController>(c => c.Index());
            }
        }

        public void Init(HttpApplication application)
        {
            SetupLogging();
            // Counted before the channel step, so every Init is matched by one decrement in
            // Dispose.
            Interlocked.Increment(ref instanceCount);
            try
            {
                // Registration is process-wide; a later Init in the same process gets a
                // RemotingException, which is logged and ignored.
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            }
            catch (RemotingException)
            {
                log.Info("Already registered channel");
            }

            lock (routesLock)
            {
                // Checked inside the lock, so concurrent Init calls register the routes exactly
                // once.
                if (!routesRegistered)
                {
                    RegisterRoutes(RouteTable.Routes);
                    routesRegistered = true;
                }
            }

            application.AcquireRequestState += SetThreadCultureInfo;
        }

        public void Dispose()
        {
            // Only the last instance to dispose unregisters channels; with three instances, the
            // first two calls return here.
            if (Interlocked.Decrement(ref instanceCount) > 0)
            {
                return;
            }
            foreach (IChannel channel in ChannelServices.RegisteredChannels)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }

        public void RegisterRoutes(RouteCollection routes)
        {
            AreaRegistration.RegisterAllAreas();

            // Ignore rules are added before the mapped routes, so these files are not caught by
            // the catch-all.
            routes.IgnoreRoute("favicon.ico");
            routes.IgnoreRoute("robots.txt");

            RouteTable.Routes.MapRoutes<Routes>();
        }

        /// <summary>
        /// Sets the thread culture info.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void SetThreadCultureInfo(object sender, EventArgs e)
        {
            var ci = new CultureInfo("en");
            Thread.CurrentThread.CurrentUICulture = ci;
            // UI resources use neutral English while formatting uses a specific culture made from
            // it, set on each request's thread.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(ci.Name);
        }

        /// <summary>
        /// Setups the logging.
        /// </summary>
        private void SetupLogging()
        {
            String directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Set before configuring, so the log4net configuration can use LogFilePath; it
            // resolves to logs\velvarelweb.log under the assembly's directory.
            GlobalContext.Properties["LogFilePath"] = Path.Combine(directory, Path.Combine("logs", "velvarelweb.log"));
            // ConfigureAndWatch also reloads the configuration whenever the file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(directory, "velvarelweb.log.config")));
        }
    }
}
