/*
 * Runs as an operating-system service that hosts a contribution component and maps the service
 * lifecycle (start, stop, pause, continue, shutdown) onto it. The constructor always opens an IPC
 * channel and publishes a port mapper. It only creates and publishes the host when settings enable
 * contribution; otherwise each lifecycle handler returns at once and the service stays dormant.
 * Start and stop calls on the host receive a callback that asks the service controller for more
 * time. A cloud control authentication failure clears the shared graceful flag and stops the
 * service from a pool thread, so that stop runs non-gracefully.
 */
namespace Velvarel.Storage.Node.Contribution
{
    using System;
    using System.Linq;
    using System.ServiceProcess;
    
    using Velvarel.Control.Client;
    using Velvarel.Core;
    using Velvarel.Node;
    using Velvarel.Node.Storage;
    using Velvarel.Core.Rest;

    using IO = Velvarel.Core.FS;

    using log4net;

    public class ContributionService : ServiceBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ContributionService));
        /// <summary>
        /// Set only in the constructor and only when contribution is enabled; it stays null
        /// otherwise.
        /// </summary>
        private readonly ContributionHost contributionHost;
        /// <summary>
        /// Passed to every Stop call on the host; only the authentication failure handler clears
        /// it, so a stop caused by rejected credentials is not graceful.
        /// </summary>
        private bool gracefulShutdown = true;

        public ContributionService()
        {
            ServiceName = "pelbevia";
            CanStop = true;
            CanShutdown = true;
            // Pause and continue stop and restart the same host instance instead of disposing it.
            CanPauseAndContinue = true;

            // Don't handle power or session events, ever
            CanHandleSessionChangeEvent = false;
            CanHandlePowerEvent = false;

            // The channel and the port mapper are registered even when contribution is disabled,
            // so the mapper is published over IPC in both states.
            IpcHelper.RegisterChannel("velvarel-contrib");
            var mapper = new PortMapper(MonoNatDeviceProvider.Instance, 30000);
            IpcHelper.RegisterObject(mapper, "PortMapper");

            // Each link of the chain is null-checked, so missing settings or a missing
            // Contribution section leave the service dormant instead of throwing.
            if (NodeSettings.Settings != null && NodeSettings.Settings.Contribution != null && NodeSettings.Settings.Contribution.Enabled)
            {
                log.InfoFormat("Initializing Contribution service...");

                this.contributionHost = new ContributionHost(NodeSettings.Settings, mapper);
                IpcHelper.RegisterObject(this.contributionHost, "ContributionHost");
                log.InfoFormat("Registered IPC contribution host...");
            }
            else
            {
                log.InfoFormat("Contribution service started in dormant state...");
            }
        }

        /// <summary>
        /// Disposes the host if one exists and then stops the IPC server; base disposal sits in
        /// finally so it still runs if either of those throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (this.contributionHost != null)
                    {
                        this.contributionHost.Dispose();
                    }
                    IpcHelper.StopServer();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void OnStart(string[] args)
        {
            if (this.contributionHost == null)
            {
                return;
            }
            log.InfoFormat("Velvarel Contribution Service starting...");

            try
            {
                // The authentication handler below is attached only after Start returns without
                // throwing.
                this.contributionHost.Start(this.SafeRequestAdditionalTime);

                // Subscribes to a static event; the handler sets a non-zero exit code (outside
                // Unix) and clears the graceful flag before asking for a stop.
                CloudControlClient.AuthenticationFailure += (o, e) =>
                    {
                        log.Info("Velvarel Contribution Service was unable to authenticate with cloud control due to invalid credentials. Stopping.");
                        this.gracefulShutdown = false;

                        if (!RunningOnMono)
                        {
                            this.ExitCode = 1064; // ERROR_EXCEPTION_IN_SERVICE: An exception occurred in the service when handling the control request
                        }

                        
                        // Stop is queued on a thread-pool thread, so the handler returns to
                        // whatever raised the event without waiting for the stop to finish.
                        System.Threading.ThreadPool.QueueUserWorkItem(_ => this.Stop());
                    };
            }
            catch (UnauthorizedAccessException unauthorized)
            {
                // Exit codes are only set off Unix; on Unix the exception is still logged, the
                // service disposed and the exception rethrown.
                if (!RunningOnMono)
                {
                    this.ExitCode = 5; // ERROR_ACCESS_DENIED
                }

                log.ErrorFormat("Caught UnauthorizedAccessException during service start: {0}", Environment.NewLine + unauthorized);
                // Releases the host and stops the IPC server before the exception is rethrown to
                // the service framework.
                this.Dispose(true);
                throw;
            }
            catch (System.IO.IOException ioex)
            {
                if (!RunningOnMono)
                {
                    this.ExitCode = 3; // ERROR_PATH_NOT_FOUND: The system cannot find the path specified
                }

                log.ErrorFormat("Caught IOException during service start: {0}", Environment.NewLine + ioex);
                this.Dispose(true);
                throw;
            }
            catch (Exception ex)
            {
                if (!RunningOnMono)
                {
                    this.ExitCode = 1064; // ERROR_EXCEPTION_IN_SERVICE: An exception occurred in the service when handling the control request
                }

                log.ErrorFormat("Caught Exception during service start: {0}", Environment.NewLine + ex);
                this.Dispose(true);
                throw;
            }

            log.InfoFormat("Velvarel Contribution Service started.");
        }

        protected override void OnStop()
        {
            if (this.contributionHost == null)
            {
                return;
            }
            log.InfoFormat("Velvarel Contribution Service stopping...");
            try
            {
                // Uses the graceful flag, so a stop that follows an authentication failure passes
                // false.
                this.contributionHost.Stop(this.gracefulShutdown, this.SafeRequestAdditionalTime);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Caught Exception during service stop: {0}", Environment.NewLine + ex);
                // Non-fatal errors are logged and swallowed so the stop still completes;
                // exceptions for which IsFatal returns true are rethrown after the finally block
                // disposes the host.
                if (ex.IsFatal()) { throw; }
            }
            finally
            {
                // Runs whether or not Stop succeeded.
                this.contributionHost.Dispose();
            }

            log.InfoFormat("Velvarel Contribution Service stopped.");
        }

        protected override void OnPause()
        {
            if (this.contributionHost == null)
            {
                return;
            }
            log.InfoFormat("Velvarel Contribution Service pausing...");
            // Unlike OnStop, pausing neither catches exceptions nor disposes the host, and
            // OnContinue restarts this same instance.
            this.contributionHost.Stop(this.gracefulShutdown, this.SafeRequestAdditionalTime);
            log.InfoFormat("Velvarel Contribution Service paused.");
        }

        protected override void OnContinue()
        {
            if (this.contributionHost == null)
            {
                return;
            }
            log.InfoFormat("Velvarel Contribution Service resuming...");
            this.contributionHost.Start(this.SafeRequestAdditionalTime);
            log.InfoFormat("Velvarel Contribution Service resumed.");
        }

        protected override void OnShutdown()
        {
            if (this.contributionHost == null)
            {
                return;
            }
            log.InfoFormat("Velvarel Contribution Service shutting down...");
            try
            {
                // Same sequence as OnStop, run when the system shuts down instead of on a stop
                // request.
                this.contributionHost.Stop(this.gracefulShutdown, this.SafeRequestAdditionalTime);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Caught Exception during service shutdown: {0}", Environment.NewLine + ex);
                if (ex.IsFatal()) { throw; }
            }
            finally
            {
                this.contributionHost.Dispose();
            }

            log.InfoFormat("Velvarel Contribution Service shutdown.");
        }

        /// <summary>
        /// Handed to the host's Start and Stop as a callback; each call extends the controller's
        /// wait by 5000 ms.
        /// </summary>
        private void SafeRequestAdditionalTime()
        {
            //Even though RequestAdditionalTime runs OK in mono, 
            //OnStop doesn't get called when running under mono because when OnStart returns it calls Environment.Exit. (?!)
            //That brings down this AppDomain and stops everything. 

            //I tried lots of things, including mucking with SynchronizationContext.SetSynchronizationContext, 
            //overriding OnStop with an override that just returns, delaying exiting from OnStart,
            //calling RequestAdditionalTime multiple times to support a longer delay, etc.
            //It seems like it needs something else in place so that OnStop gets called.   
            if (Environment.OSVersion.Platform != PlatformID.Unix && !Environment.UserInteractive)
            {
                // Requested only on non-Unix platforms in a non-interactive session, which is how
                // the process runs when the service controller starts it.
                this.RequestAdditionalTime(5 * 1000);
            }
        }

        /// <summary>
        /// Any Unix platform counts as Mono here; the flag gates every ExitCode assignment in
        /// OnStart.
        /// </summary>
        private static readonly bool RunningOnMono = Environment.OSVersion.Platform == PlatformID.Unix;
    }
}
