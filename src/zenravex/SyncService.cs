/*
 * Wraps a SyncHost in the Windows service lifecycle. The host is created only when node settings
 * enable sync. Otherwise syncHost stays null and every lifecycle handler returns early, leaving
 * the service running but dormant. OnStart and OnContinue start the host. OnPause stops it but
 * keeps the object. OnStop and OnShutdown stop it, dispose it and null the field, so a later
 * OnStart builds a fresh one. A stop requested by the host, or a cloud-control authentication
 * failure, sets ExitCode and queues Stop() on the thread pool.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using log4net;

using Velvarel.Control.Client;
using Velvarel.Core;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Core.Synchronization;
using Velvarel.Node;

namespace Velvarel.Node.Sync
{
    public sealed class SyncService : ServiceBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncService));

        /// <summary>
        /// Null while sync is disabled, and after OnStop or OnShutdown; each handler tests it
        /// before use.
        /// </summary>
        private SyncHost syncHost;

        public SyncService()
        {
            ServiceName = "zenravex";
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = true;
            CanHandleSessionChangeEvent = false;
            CanHandlePowerEvent = false;

            // Built here so OnStart normally finds a ready host; if sync is disabled the field
            // stays null.
            InitializeSyncHost();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (syncHost != null)
                    {
                        syncHost.Dispose();
                        syncHost = null;
                    }

                    // The IPC server is stopped whether or not a host existed, since the channel
                    // is registered even in the dormant state.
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
            // A host disposed by an earlier OnStop is rebuilt here; if settings still disable
            // sync, start returns without logging or starting anything.
            if (syncHost == null)
            {
                InitializeSyncHost();
                if (syncHost == null)
                {
                    return;
                }
            }

            Log.Info("Velvarel Synchronization Service starting.");

            try
            {
                // True is passed here and false in OnContinue. The callback lets the host ask the
                // service manager for 5 more seconds while a long start runs.
                syncHost.Start(true, SafeRequestAdditionalTime);
                CloudControlClient.AuthenticationFailure += (o, e) =>
                    {
                        Log.Info("Velvarel Synchronization Service was unable to authenticate with cloud control due to invalid credentials. Stopping.");
                        if (!MonoUtil.IsRunningOnMono)
                            ExitCode = 1064;
                        // Stop is queued rather than called inline, so OnStop does not run on the
                        // thread that raised the event.
                        ThreadPool.QueueUserWorkItem(unused => Stop());
                    };
            }
            catch (UnauthorizedAccessException e)
            {
                // Each failure gets its own exit code (5, 3, or 1064 for anything else), except
                // under Mono. It then disposes the host and IPC server and rethrows so the start
                // is reported as failed.
                if (!MonoUtil.IsRunningOnMono)
                    ExitCode = 5;
                ExceptionLogger.ErrorWithException(Log, e, "Caught UnauthorizedAccessException during service start.");
                Dispose(true);
                throw;
            }
            catch (IOException e)
            {
                if (!MonoUtil.IsRunningOnMono)
                    ExitCode = 3;
                ExceptionLogger.ErrorWithException(Log, e, "Caught IOException during service start.");
                Dispose(true);
                throw;
            }
            catch (Exception e)
            {
                if (!MonoUtil.IsRunningOnMono)
                    ExitCode = 1064;
                ExceptionLogger.ErrorWithException(Log, e, "Caught Exception during service start.");
                Dispose(true);
                throw;
            }

            Log.Info("Velvarel Synchronization Service started.");
        }

        protected override void OnStop()
        {
            if (syncHost == null)
            {
                return;
            }

            Log.Info("Velvarel Synchronization Service stopping.");

            try
            {
                // Non-fatal errors are logged and swallowed. The finally disposes the host either
                // way, so the next OnStart creates a new one.
                syncHost.Stop(SafeRequestAdditionalTime, SyncTerminationReason.ServiceStop);
            }
            catch (Exception e)
            {
                ExceptionLogger.ErrorWithException(Log, e, "Caught Exception during service stop.");
                if (e.IsFatal())
                {
                    throw;
                }
            }
            finally
            {
                syncHost.Dispose();
                syncHost = null;
            }

            Log.Info("Velvarel Synchronization Service stopped.");
        }

        protected override void OnPause()
        {
            if (syncHost == null)
            {
                return;
            }

            Log.InfoFormat("Velvarel Synchronization Service pausing.");
            // Unlike OnStop, the host is not disposed, so OnContinue can restart the same object;
            // an exception here is not caught.
            syncHost.Stop(SafeRequestAdditionalTime, SyncTerminationReason.ServiceStop);
            Log.InfoFormat("Velvarel Synchronization Service paused.");
        }

        protected override void OnContinue()
        {
            if (syncHost == null)
            {
                return;
            }

            Log.InfoFormat("Velvarel Synchronization Service continuing.");
            syncHost.Start(false, SafeRequestAdditionalTime);
            Log.InfoFormat("Velvarel Synchronization Service continued.");
        }

        protected override void OnShutdown()
        {
            if (syncHost == null)
            {
                return;
            }

            Log.InfoFormat("Velvarel Synchronization Service shutting down.");
            try
            {
                // Same stop-then-dispose sequence as OnStop, but the error is logged with
                // ErrorFormat instead of ExceptionLogger.
                syncHost.Stop(SafeRequestAdditionalTime, SyncTerminationReason.ServiceStop);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Caught Exception during service shutdown: {0}", Environment.NewLine + e);
                if (e.IsFatal())
                {
                    throw;
                }
            }
            finally
            {
                syncHost.Dispose();
                syncHost = null;
            }
            Log.InfoFormat("Velvarel Synchronization Service shutdown.");
        }

        private void InitializeSyncHost()
        {
            if (syncHost != null)
            {
                return;
            }

            // The channel is registered before the settings check, so IPC is available even when
            // sync is disabled.
            IpcHelper.RegisterChannel("velvarel-sync");

            if (NodeSettings.Settings != null && NodeSettings.Settings.Sync != null && NodeSettings.Settings.Sync.Enabled)
            {
                Log.InfoFormat("Initializing Synchronization service...");
                syncHost = new SyncHost(null, 300, null, true);
                // GlobalThrottle and the StopRequired handler are set right after construction,
                // before any Start call.
                syncHost.GlobalThrottle = true;
                syncHost.StopRequired += SyncStopRequired;
            }
            else
            {
                Log.InfoFormat("Synchronization service started in dormant state...");
            }
        }

        private void SafeRequestAdditionalTime()
        {
            // Additional time is only requested when running as a real Windows service: not on
            // Unix and not in an interactive session.
            if (Environment.OSVersion.Platform != PlatformID.Unix && !Environment.UserInteractive)
            {
                RequestAdditionalTime(5000 /* 5 seconds */);
            }
        }

        private void SyncStopRequired(object sender, ServiceStopEventArgs e)
        {
            Log.InfoFormat("Velvarel Synchronization Service has requested to be stopped, exit code = {0}.", e.ExitCode);
            // The host's exit code is copied to the service except under Mono, matching the other
            // ExitCode assignments.
            if (!MonoUtil.IsRunningOnMono)
                ExitCode = e.ExitCode;
            ThreadPool.QueueUserWorkItem(unused => Stop());
        }
    }
}
