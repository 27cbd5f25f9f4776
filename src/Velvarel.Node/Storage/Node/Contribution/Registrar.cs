using System;
using System.Collections.Generic;
using Velvarel.Core.Comm.Cloud;
using Velvarel.Core.Http;
using static Velvarel.Core.Log.ExceptionLogger;
using Velvarel.Core.Rest;
using Velvarel.Node;
using Mono.Nat;
using Mono.Nat.Upnp;
using Velvarel.Node.Contribution;
using log4net;
using System.Threading;
using Velvarel.Control;
using Velvarel.Core;
using Velvarel.Core.Log;
using Velvarel.Control.Client;
using Velvarel.Core.FS;
using Velvarel.Control.Client.Model;
using Velvarel.Node.Storage;
using Velvarel.Core.Upnp;
using FairTokenBucket = Velvarel.Core.FairTokenBucket;

namespace Velvarel.Storage.Node.Contribution
{
	internal sealed class Registrar : IDisposable
	{

		private const int RegisterInterval = 15 * 60 * 1000; // 15 minutes

		private readonly Statistics stats = new Statistics();

		/// <summary>
		/// Creates a registrar. It registers the node using the provided client proxy after every 15 minutes.
		/// </summary>
		/// <param name="controlClient">Client proxy to use for registration.</param>
		/// <param name="httpServer">Node http server, used for task agent.</param>
		/// <param name="settings">Node settings for this node.</param>
		/// <param name="fileStore">FragmentFileStore to use when processing tasks.</param>
		/// <param name="fragmentService">FragmentService to use when processing tasks or querying For statistics.</param>
		/// <param name="portMapper">NAT port mapper manager</param>
		public Registrar(ICloudControlClient controlClient, HttpServer httpServer, NodeSettings settings, FragmentFileStore fileStore,
						 FragmentService fragmentService, IExtendedPortMapper portMapper)
		{
			this.controlClient = controlClient;
			this.settings = settings;
			taskAgent = new TaskAgent(controlClient, httpServer, settings, fileStore);
			serviceStartTime = DateTime.UtcNow;
			this.fragmentService = fragmentService;
			this.httpServer = httpServer;
			this.portMapper = portMapper;
			// Port mapping results reach the statistics only through this event.
			this.portMapper.DeviceProvider.DiscoveryCancelled += PortDeviceDiscoveryCancelled;

			// Metrics cover a 24-hour window and start from the cache, which Stop writes back.
			metricStore = new ContributionMetricStore(serviceStartTime, fileStore.GlobalDirectoryName, TimeSpan.FromHours(24));
			metricStore.InitializeFromCache(serviceStartTime);
		}
		private readonly NodeSettings settings;
		private Timer timer;
		public event EventHandler<HeartbeatSentEventArgs> HeartbeatSent;
		private readonly ICloudControlClient controlClient;
		private readonly TaskAgent taskAgent;
		/// <summary>
		/// MinValue makes the first heartbeat's interval check pass, so mapping is tried on the
		/// first registration.
		/// </summary>
		private DateTime portMapTime = DateTime.MinValue;
		/// <summary>
		/// With 15-minute heartbeats, a 59-minute interval means a mapping attempt on every fourth
		/// heartbeat, since 60 minutes have passed by then.
		/// </summary>
		private static readonly TimeSpan PortMappingInterval = TimeSpan.FromMinutes(59);
		private readonly FragmentService fragmentService;
		private readonly HttpServer httpServer;
		private readonly DateTime serviceStartTime;
		private readonly ContributionMetricStore metricStore;

		private readonly IExtendedPortMapper portMapper;
		/// <summary>
		/// Gets the port to use for registration.
		/// </summary>
		public int LocalPort { get; set; }

		private static readonly ILog Log = LogManager.GetLogger(typeof(Registrar));

		private static readonly Version AssemblyVersion;
		private static readonly string AssemblyVersionLong;

		static Registrar()
		{
			Util.GetAssemblyVersion(out AssemblyVersion, out AssemblyVersionLong);
		}

		/// <summary>
		/// Gets the time at which this <see cref="Registrar"/> was started.
		/// </summary>
		public DateTime ServiceStartTime
		{
			get { return serviceStartTime; }
		}

		/// <summary>
		/// Gets the current statistics for this <see cref="Registrar"/>.
		/// </summary>
		public Statistics CurrentStatistics
		{
			get
			{
				return new Statistics(taskAgent.CurrentStatistics)
				{
					HeartbeatSuccessCount = stats.HeartbeatSuccessCount,
					HeartbeatFailedCount = stats.HeartbeatFailedCount,
					DevicesDiscoveredCount = stats.DevicesDiscoveredCount,
					UpnpDeviceCount = stats.UpnpDeviceCount,
					PmpDeviceCount = stats.PmpDeviceCount,
					EnablePortConflictCount = stats.EnablePortConflictCount,
					EnablePortFailedCount = stats.EnablePortFailedCount,
					EnablePortOnPrivateNetworkCount = stats.EnablePortOnPrivateNetworkCount,
					EnablePortSuccessCount = stats.EnablePortSuccessCount,
					LastNatDeviceCount = stats.LastNatDeviceCount,
					NoDevicesDiscoveredCount = stats.NoDevicesDiscoveredCount
				};
			}
		}

		internal Control.Client.Model.Node Node
		{
			get;
			private set;
		}

		internal string HostId { private get; set; }

		#region IDisposable Members
		public void Dispose()
		{
			Timer localTimer = timer;
			if (null != localTimer)
			{
				timer = null;
				localTimer.Change(Timeout.Infinite, Timeout.Infinite);
				localTimer.Dispose();
			}
		}
		#endregion

		#region Registration
		/// <summary>
		/// Start sending registrations to the server.
		/// </summary>
		public void Start()
		{
			// A due time of 0 runs the first registration at once, then every 15 minutes.
			timer = new Timer(RegisterNode, null, 0, RegisterInterval);
		}

		/// <summary>
		/// Stops sending registrations and cancels all current tasks.
		/// </summary>
		public void Stop(bool heartbeat = true, Action stopProgress = null)
		{
			if (null != timer)
			{
				timer.Change(Timeout.Infinite, Timeout.Infinite);
				timer.Dispose();
				timer = null;
			}

			// Stop the task thread & cancel any pending tasks.
			taskAgent.Stop();

			portMapper.CancelDeviceDiscovery();

			// Metrics are cached before unregistering, so they are saved even if the final
			// heartbeat takes the full wait.
			metricStore.WriteToCache(DateTime.UtcNow);

			// With heartbeat false, Stop returns right after stopping the timer, tasks and
			// discovery and caching metrics, without telling the server.
			if (!heartbeat)
				return;

			bool unregistered = false;
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					// Cancel the register request so we don't hang on waiting for it.
					// Then use a fresh RequestState for the node heartbeat.
					controlClient.Cancel("register");

					// The unregister heartbeat carries only the node id and an empty StorageNode,
					// with no endpoint, metrics or space figures.
					Control.Client.Model.Node nodeToMark = new Control.Client.Model.Node { Id = settings.NodeId, StorageNode = new StorageNode() };
					controlClient.EndNodeHeartbeat(controlClient.BeginNodeHeartbeat(nodeToMark, null, null));
				}
				catch (Exception e)
				{
					ExceptionLogger.ErrorWithException(Log, e, "[{0}] Caught exception during unregistering. Ignoring.", HostId);
					if (e.IsFatal())
					{
						// A fatal exception is rethrown on a thread-pool thread, where .NET treats
						// it as unhandled and ends the process.
						throw;
					}
				}
				finally
				{
					// This is set in finally, so the wait loop below ends whether the unregister
					// heartbeat succeeded, failed or threw.
					unregistered = true;
				}
			});

			// Do not exit until we have successfully unregistered or timed out.
			for (int i = 0; !unregistered && i < 30000; i += 100)
			{
				if (stopProgress != null)
					stopProgress();
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Attempt registration.
		/// </summary>
		/// <param name="state">Parameter passed from <see cref="System.Threading.Timer"/>, ignored in this case.</param>
		private void RegisterNode(object state)
		{
			try
			{
				Control.Client.Model.Node nodeToRegister = new Control.Client.Model.Node();

				// If the echo fails or the store path is missing, this interval sends no heartbeat
				// and changes no heartbeat counters.
				if (!FillRegistrationInfo(nodeToRegister))
				{
					Log.ErrorFormat("[{0}] Velvarel Node Contribution Service failed to register. Will try again at the next interval.", HostId);
					return;
				}

				try
				{
					// The "register" tag is the one Stop cancels. A cancelled request counts as a
					// failed heartbeat but is not logged, and it skips port mapping.
					IList<NodeTask> tasks = controlClient.EndNodeHeartbeat(controlClient.BeginNodeHeartbeat(nodeToRegister, null, "register"));
					// Node is replaced only after the server has accepted the heartbeat.
					Node = nodeToRegister;
					taskAgent.PerformTasks(tasks);

					stats.HeartbeatSuccessCount++;
				}
				catch (RestfulException e)
				{
					stats.HeartbeatFailedCount++;

					if (e.Status == RestfulStatus.Cancelled)
					{
						return;
					}
					ExceptionLogger.ErrorWithException(Log, e, "[{0}] Caught an exception during registration. Will try again at the next interval.",
														  HostId);
				}

				// If port mapping is not available on this network, then don't bother trying again quickly.
				if (settings.Contribution.EnablePortForwarding && DateTime.UtcNow - portMapTime > PortMappingInterval && settings.Contribution.Port != 0)
				{
					// Save the time since tunnel discovery times out after 10s even if UPNP is not available.
					portMapTime = DateTime.UtcNow;
					// The outcome is not read here. PortDeviceDiscoveryCancelled collects it when
					// device discovery times out.
					portMapper.EnablePortMapping((ushort)settings.Contribution.Port, false, true);
				}
				else
				{
					string lastTime = portMapTime == DateTime.MinValue
										  ? String.Empty
										  : portMapTime.ToString("HH:mm:ss");
					Log.DebugFormat("Skipping enabling port forwarding. LastTime={0}", lastTime);
				}
			}
			catch (Exception e)
			{
				bool isFatal = e.IsFatal();
				string errorString = isFatal ? "fatal" : "non-fatal";
				ExceptionLogger.ErrorWithException(Log, e,
												  "[{0}] Caught unhandled, {1} exception during registration.",
												  HostId, errorString);
				if (isFatal)
				{
					throw;
				}
			}
		}

		private bool FillRegistrationInfo(Control.Client.Model.Node node)
		{
			try
			{
				EchoResult echoResult = controlClient.EndEcho(controlClient.BeginEcho(null, "echo"));
				if (null == echoResult)
				{
					Log.WarnFormat("[{0}] result received from echo request is null.", HostId);
					return false;
				}
				if (null == (echoResult).EndPoint)
				{
					Log.WarnFormat("[{0}] end point on result received from echo request is null.", HostId);
					return false;
				}
				node.LastSeenIPAddress = (echoResult).EndPoint;

				// Take the latest statistics snapshot and store them in the cache
				ContributionMetrics metrics = metricStore.GetMetricsInTimeWindow(DateTime.UtcNow,
					fragmentService.CurrentStatistics, httpServer.CurrentStatistics, CurrentStatistics,
					printStats: true);

				// The endpoint pairs the address the server saw in the echo with LocalPort, not
				// with the echoed port.
				node.StorageNode = new StorageNode
				{
					IPEndPoint = new System.Net.IPEndPoint((echoResult).EndPoint.Address, LocalPort),
					Metrics = metrics
				};

				Log.DebugFormat("[{0}] Registering NodeService at address {1} with server", HostId,
								node.StorageNode.IPEndPoint);
			}
			catch (RestfulException e)
			{
				if (e.Status != RestfulStatus.Cancelled)
				{
					ExceptionLogger.ErrorWithException(Log, e,
					                                   "[{0}] Caught an exception during IP echo.",
					                                   HostId);
				}
				return false;
			}

			// The fragment store path is checked only when no storage divisions are configured.
			if (null == settings.Contribution.StorageDivisions ||
			    settings.Contribution.StorageDivisions.Count == 0)
			{
				if (!Directory.Exists(settings.Contribution.FragmentStorePath))
				{
					Log.ErrorFormat("[{0}] Fragment store path '{1}' does not exist.", HostId,
					                settings.Contribution.FragmentStorePath);
					return false;
				}
			}

			node.Id = settings.NodeId;

			Log.DebugFormat("[{0}] Computing the free space...", HostId);
			fragmentService.UpdateStorageAvailable(); // On the periodic registration, update the space available. Currently computing the space might be slow so run mix it with the register request.
			node.StorageNode.VolumeSize = fragmentService.StorageBytesTotal;
			node.StorageNode.VolumeFreeSpace = fragmentService.StorageBytesAvailable;

			// Raised once the registration info is complete and before the heartbeat request goes
			// out, so handlers run even when that request later fails.
			OnHearbeatSent(new HeartbeatSentEventArgs());

			node.SoftwareVersion = AssemblyVersionLong;
			node.OperatingSystem = EnvironmentUtil.OSVersionString;

			return true;
		}


		private void OnHearbeatSent(HeartbeatSentEventArgs args)
		{
			EventHandler<HeartbeatSentEventArgs> handler = HeartbeatSent;
			if (null != handler)
			{
				handler(this, args);
			}
		}

		#endregion

		/// <summary>
		/// This event is called when UPnP or PMP device discovery is cancelled. Since cancellation only happens on timeout this is the
		/// event to key off of in order to determine if device discovery has failed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PortDeviceDiscoveryCancelled(object sender, EventArgs e)
		{
			try
			{
				var devices = portMapper.DeviceProvider.Devices;
				byte upnpCount = 0;
				byte pmpCount = 0;
				foreach (var natDevice in devices)
				{
					if (natDevice is UpnpNatDevice)
						upnpCount++;
					else if (natDevice.GetType().FullName.Equals("Mono.Nat.Pmp.PmpNatDevice"))
						pmpCount++;
					else
						Log.DebugFormat("Unknown device type: {0}", natDevice.GetType());
				}

				stats.PmpDeviceCount = pmpCount;
				stats.UpnpDeviceCount = upnpCount;
				stats.LastNatDeviceCount = devices.Count;

				// An empty discovery counts both as a failed port enable and as a no-devices
				// round.
				if (0 == devices.Count)
				{
					stats.EnablePortFailedCount++;
					stats.NoDevicesDiscoveredCount++;
				}
				else
				{
					stats.DevicesDiscoveredCount++;

					EnablePortResult result = portMapper.GetEnablePortStatus();
					switch (result.Status)
					{
						case EnablePortStatus.Success:
							// Success without an external device means the mapping landed on a
							// private network, so it counts as a failure.
							if (result.ExternalDeviceFound)
								stats.EnablePortSuccessCount++;
							else
							{
								stats.EnablePortFailedCount++;
								stats.EnablePortOnPrivateNetworkCount++;
							}
							break;

						case EnablePortStatus.Conflict:
							stats.EnablePortFailedCount++;
							stats.EnablePortConflictCount++;
							break;

						case EnablePortStatus.Failed:
							stats.EnablePortFailedCount++;
							break;

						default:
							stats.EnablePortFailedCount++;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				if (ex.IsFatal())
					throw;
				ExceptionLogger.ErrorWithException(Log, ex, "Failed to process port forwarding results.");
			}
		}

		/// <summary>
		/// This class encapsulates all of the statistics for the registrar.
		/// </summary>
		public class Statistics
		{
			/// <summary>
			/// A null argument gives empty task statistics, so TaskStats is never null.
			/// </summary>
			public Statistics(TaskAgent.Statistics taskStats = null)
			{
				TaskStats = taskStats ?? new TaskAgent.Statistics();
			}

			public TaskAgent.Statistics TaskStats
			{
				get;
				private set;
			}

			#region Heartbeat
			public int HeartbeatSuccessCount
			{
				get;
				set;
			}

			public int HeartbeatFailedCount
			{
				get;
				set;
			}
			#endregion

			#region NAT
			public int LastNatDeviceCount
			{
				get;
				set;
			}

			public byte UpnpDeviceCount
			{
				get;
				set;
			}

			public byte PmpDeviceCount
			{
				get;
				set;
			}

			public int NoDevicesDiscoveredCount
			{
				get;
				set;
			}

			public int DevicesDiscoveredCount
			{
				get;
				set;
			}

			public int EnablePortSuccessCount
			{
				get;
				set;
			}

			public int EnablePortFailedCount
			{
				get;
				set;
			}

			public int EnablePortConflictCount
			{
				get;
				set;
			}

			public int EnablePortOnPrivateNetworkCount
			{
				get;
				set;
			}
			#endregion

			/// <summary>
			/// Print statistics to the provided writer.
			/// </summary>
			public void Print(System.Text.StringBuilder writer)
			{
				writer.AppendFormat("heartbeat successful: {0}, failed: {1}", HeartbeatSuccessCount, HeartbeatFailedCount);
				writer.AppendLine();

				writer.AppendFormat("throttle: {0}, {1}",
					GetThroughputString("upload", ContributionHost.UploadThrottle),
					GetThroughputString("download", ContributionHost.DownloadThrottle));
				writer.AppendLine();

				writer.AppendFormat("bchecks {0}, success {1}, no endpoint {2}, put failed {3}, get failed {4}, report failed {5}",
					TaskStats.BcheckTestsReceived, TaskStats.BcheckTestsSuccessful, TaskStats.BcheckTestsNoEndpoint, TaskStats.BcheckTestsPutFailed,
						TaskStats.BcheckTestsGetFailed, TaskStats.BcheckTestsFailedReport);
				writer.AppendLine();

				writer.AppendFormat("recover blocks {0}, success {1}, error {2}, cancelled {3}, ignored {4}, not needed {5}, fragments {6}",
					TaskStats.RecoverBlocksReceived, TaskStats.RecoverBlocksSuccessful, TaskStats.RecoverBlockErrors, TaskStats.RecoverBlocksCancelled,
						TaskStats.RecoverBlocksIgnored, TaskStats.RecoverBlocksNotNeeded, TaskStats.RecoverBlocksFragmentsRepaired);
				writer.AppendLine();

				writer.AppendFormat("nat devices {0}, upnp {1}, pmp {2}, times discovered {3} times none discovered {4}",
					LastNatDeviceCount, UpnpDeviceCount, PmpDeviceCount, DevicesDiscoveredCount, NoDevicesDiscoveredCount);
				writer.AppendLine();

				writer.AppendFormat("port forwarding success {0}, failed {1}, conflicted {2}, private network {3}",
					EnablePortSuccessCount, EnablePortFailedCount, EnablePortConflictCount, EnablePortOnPrivateNetworkCount);
				writer.AppendLine();
			}

			private static string GetThroughputString(string name, FairTokenBucket throttle)
			{
				return String.Format("{0} {1}", name, (null == throttle) ? "none" : Util.GetThroughputString(throttle.TokensPerSecond * 8));
			}
		}
	}
}
