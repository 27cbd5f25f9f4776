/*
 * Base for node services that restart or stop a named operating-system service and open or close
 * firewall ports. Each protected entry point checks MonoUtil.IsRunningOnMono. Off Mono it uses
 * ServiceController. On Mono it runs the Unix control script through sh, passing the service name
 * with "velvarel" removed.
 */
namespace Velvarel.Node.Api
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net;
    using System.ServiceProcess;

    using Velvarel.Core;

    using log4net;

    /// <summary>
    /// Common functionality used by all services.
    /// </summary>
    public abstract class Service
    {
        #region Properties

        /// <summary>
        /// Specifies which action to take on a firewall rule.
        /// </summary>
        public enum FirewallAction
        {
            /// <summary>
            /// Add a rule that allows a port.
            /// </summary>
            Allow,

            /// <summary>
            /// Remove a rule that allows a port.
            /// </summary>
            Deny
        }

        #endregion

        protected bool RestartService(string serviceName)
        {
            if (!MonoUtil.IsRunningOnMono)
            {
                return RestartServiceWindows(serviceName);
            }

            return RestartServiceMono(serviceName);
        }

        protected bool StopService(string serviceName)
        {
            if (!MonoUtil.IsRunningOnMono)
            {
                return StopServiceWindows(serviceName);
            }

            return StopServiceMono(serviceName);
        }

        protected bool AdjustFirewall(string serviceName, FirewallAction action, TransportType proto, ushort port)
        {
            if (!MonoUtil.IsRunningOnMono)
            {
                return AdjustFirewallWindows(serviceName, action, proto, port);
            }

            return AdjustFirewallMono(serviceName, action, proto, port);
        }

        #region Class Variables

        static readonly ILog Log = LogManager.GetLogger(typeof(Service));

        #endregion

        #region Windows Methods

        /// <summary>
        /// Stops the service only when it is running and waits up to 10 seconds, then starts it and
        /// waits up to 10 seconds for Running. WaitForStatus throws on timeout, so this either
        /// returns true or throws.
        /// </summary>
        private bool RestartServiceWindows(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));

                return true;
            }
        }

        private bool RestartServiceMono(string serviceName)
        {
            string script = Node.UnixControlScriptPath;

            // For "velvarelcontrib" the script receives "restart contrib".
            string arguments = "\"" + script + "\" restart " + serviceName.Replace("velvarel", string.Empty);

            Log.DebugFormat("Restarting service: sh {0}", arguments);

            Process process = Process.Start("sh", arguments);

            // Success requires the process to start, exit within 15 seconds and return exit code
            // 0. A slower script counts as failure but is left running.
            return process != null && process.WaitForExit(15000) && process.ExitCode == 0;
        }

        /// <summary>
        /// Returns true whether or not the service was running. Only a running service is stopped,
        /// with a 10-second wait.
        /// </summary>
        private bool StopServiceWindows(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }

                return true;
            }
        }

        private bool StopServiceMono(string serviceName)
        {
            string script = Node.UnixControlScriptPath;

            // Same argument shape and 15-second success rule as the Mono restart, using "stop".
            string arguments = "\"" + script + "\" stop " + serviceName.Replace("velvarel", string.Empty);

            Log.DebugFormat("Stopping service: sh {0}", arguments);

            Process process = Process.Start("sh", arguments);

            return process != null && process.WaitForExit(15000) && process.ExitCode == 0;
        }

        private bool AdjustFirewallWindows(string serviceName, FirewallAction action, TransportType proto, ushort port)
        {
            throw new NotImplementedException("FIX: Need to provide ability to add windows firewall actions.");
        }

        #endregion

        #region Mono Methods

        private bool AdjustFirewallMono(string serviceName, FirewallAction action, TransportType proto, ushort port)
        {
            // For velvarelcontrib, Allow, Tcp and port 8080 this produces: script adjustFirewall
            // Contrib allow tcp 8080. The name is title-cased with the current culture and the
            // action lowercased. Tcp maps to tcp and every other transport to udp.
            string arguments =
                string.Format(
                    "\"{0}\" adjustFirewall {1} {2} {3} {4}", 
                    Node.UnixControlScriptPath, 
                    CultureInfo.CurrentCulture.TextInfo.ToTitleCase(serviceName.Replace("velvarel", string.Empty)), 
                    action.ToString().ToLower(), 
                    ((proto == TransportType.Tcp) || (proto == TransportType.Tcp)) ? "tcp" : "udp", 
                    port);

            Log.DebugFormat("Adjusting firewall: sh {0}", arguments);

            Process process = Process.Start("sh", arguments);

            return process != null && process.WaitForExit(15000) && process.ExitCode == 0;
        }

        #endregion
    }
}
