/*
 * Backs the summary page shown before settings are applied. On activation it clamps the storage
 * quota to a whole number of pledge ticks, runs best-practice checks through IBestPracticesService
 * and builds label/value summary rows. Each result list is handed to the dispatcher thread through
 * DispatcherService.Invoke, passed as the handler's sender, and copied into the notifying
 * collections there. The page is valid only if at least one role has real content and the checks
 * produced results, none of which is must-fix. Navigating back clears the results, so the checks
 * run again on the next activation.
 */
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using Velvarel.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace Velvarel.Node.Configuration
{
	public class SummaryPageViewModel : ConfigPageViewModel
	{
		private static log4net.ILog log = LogManager.GetLogger (typeof(SummaryPageViewModel));

		public const string BestPracticeResultsPropertyName = "BestPracticeResults";
		public const string ConfigSummariesPropertyName = "ConfigSummaries";
		/// <summary>
		/// Each collection is built with a callback that raises the matching property name, so
		/// views rebind to fresh copies.
		/// </summary>
		private NotifyChangesCollection<BestPracticeResult> bestPracticeResults;
		private NotifyChangesCollection<ConfigSummary> configSummaries;

		public SummaryPageViewModel (IMachineConfigModel model, IDispatcherService dispatcherService, IBestPracticesService bestPracticesService)
			: base (model)
		{
			DisplayName = Resources.SummaryPageName;
			bestPracticeResults = new NotifyChangesCollection<BestPracticeResult> (() =>
			{
				OnPropertyChanged (BestPracticeResultsPropertyName);
			});
			configSummaries = new NotifyChangesCollection<ConfigSummary> (() =>
			{
				OnPropertyChanged (ConfigSummariesPropertyName);
			});
			DispatcherService = dispatcherService;
			BestPracticesService = bestPracticesService;
			EvaluateContext ();
		}

		public IList<BestPracticeResult> BestPracticeResults {
			// Returns a new list each time, so callers get a snapshot and cannot change the page's
			// collection.
			get { return new List<BestPracticeResult> (bestPracticeResults); }
		}

		public IList<ConfigSummary> ConfigSummaries {
			get { return new List<ConfigSummary> (configSummaries); }
		}

		public override bool BlockingOnActivated {
			get { return true; }
		}

		public override string MoveNextDisplayName {
			get { return Resources.SummaryPageMoveNextName; }
		}

		private IBestPracticesService BestPracticesService { get; set; }

		public override void OnNavigatingAway (NavigationDirection direction)
		{
			// Clear the accumulated results when going back so we can re-evaluate on the next activation.
			if (direction == NavigationDirection.Back)
				bestPracticeResults.Clear ();
			EvaluateContext ();
		}

		public override void OnActivated ()
		{
			// Make sure the selected quota will allow for at least one full tick.
			long freeSpace = GetEffectiveFreeSpace ();
			// Example: with a 10 GiB tick and 25 GiB effective free space, this gives 2 ticks, so
			// maxMultipleSpace is 20 GiB; a selected quota of 22 GiB drops to 20 GiB, while 15 GiB
			// is kept. Free space below one tick gives 0.
			long maxTickMultiple = freeSpace / (Model.PledgeTickInterval * Constants.BytesPerGiB);
			long maxMultipleSpace = maxTickMultiple * Model.PledgeTickInterval * Constants.BytesPerGiB;
			if (maxMultipleSpace < Model.SelectedStorageQuota)
				Model.SelectedStorageQuota = maxMultipleSpace;

			// To better simulate dispatching these events coming from a background thread I invoke the handler
			// using the DispatcherService to inform it about what action should be taken
			DispatcherService.Invoke (new EventHandler (BeginBestPracticesResultsHandler), null, null);
			log.Info ("Checking best practices...");
			var results = CheckBestPractices ();
			LogBestPracticeResults (results);
			log.Info ("Best practice check complete, invoking to dispatcher thread to render results...");
			// The result list travels as the sender argument; EndBestPracticesResultsHandler casts
			// it back.
			DispatcherService.Invoke (new EventHandler (EndBestPracticesResultsHandler), results, null);
						
			log.Info("Generating summary...");
			var summaries = GenerateSummary();
			LogSummaries(summaries);
			// Summaries are passed the same way and replace the previous rows on the dispatcher
			// thread.
			DispatcherService.Invoke(new EventHandler (EndSummaryGenerationHandler), summaries, null);

			EvaluateContext();
		}

		protected override void EvaluateContext ()
		{
			// These use Model.NodeTypes, not NodeTypesDesired, and a role counts only with
			// content: sync needs at least one folder mapping, storage a non-empty fragment store
			// path.
			bool hasMappings = (Model.NodeTypes & NodeTypes.SyncNode) == NodeTypes.SyncNode && Model.NodeSettings.Sync.FolderMappings.Count > 0;
			bool hasContribution = (Model.NodeTypes & NodeTypes.StorageNode) == NodeTypes.StorageNode && !string.IsNullOrEmpty (Model.NodeSettings.Contribution.FragmentStorePath);
			Applicable = true;
			// Example: a sync node with mappings and only warning results is valid; a single
			// must-fix overlap result makes it invalid.
			Valid = (hasMappings || hasContribution)
			        && bestPracticeResults.Count > 0
			        && !bestPracticeResults.Any (result => result.MustFix);
		}

		private static void LogBestPracticeResults (IEnumerable<BestPracticeResult> results)
		{
			foreach (var result in results) {
				log.Info (result.DisplayString);
			}
		}

		private static void LogSummaries (IEnumerable<ConfigSummary> summaries)
		{
			foreach (var summary in summaries) {
				log.InfoFormat ("{0}: {1}", summary.Label, summary.Value);
			}
		}

		/// <summary>
		/// Generate the message that displays the upload/download bandwidth throttling
		/// </summary>
		private static string GetBandwidthDisplay (int uploadValue, int uploadCapacity, int downloadValue, int downloadCapacity)
		{
			// The first argument is true only when the configured value is zero.
			string uploadDisplay = ViewModelUtils.GetBandwidthDisplay (uploadValue == 0, uploadValue, uploadCapacity);

			string downloadDisplay = ViewModelUtils.GetBandwidthDisplay (downloadValue == 0, downloadValue, downloadCapacity);

			string display = string.Format (CultureInfo.CurrentCulture, Resources.SettingBandwidthValue, uploadDisplay, downloadDisplay);

			return display;
		}

		private IList<BestPracticeResult> CheckBestPractices ()
		{
			// Starts at 1 and grows by one per failure, so index > 1 later means at least one
			// failure was recorded.
			int index = 1;
			List<string> syncPaths = new List<string>();
			List<string> localPaths = new List<string>();
			List<BestPracticeResult> results = new List<BestPracticeResult> ();

			bool isSyncNode = Model.NodeTypes.HasFlag (NodeTypes.SyncNode);
			bool isStorageNode = Model.NodeTypes.HasFlag (NodeTypes.StorageNode);

			if (isSyncNode)
			{
				foreach (SyncFolderMapping map in Model.NodeSettings.Sync.FolderMappings)
				{
					// Only mappings that pass IsFolderMappedLocally are checked; localPaths then
					// adds the fragment store path for the mapped-drive check.
					if (ViewModelUtils.IsFolderMappedLocally(map.LocalPath, Resources.CloudFolderNoLocalMapping))
						syncPaths.Add(map.LocalPath);
				}
				localPaths.AddRange(syncPaths);
			}

			if (isStorageNode)
				localPaths.Add(Model.NodeSettings.Contribution.FragmentStorePath);

			// File threshold from sync folders
			if (isSyncNode && !BestPracticesService.IsFileThresholdCompliant(syncPaths))
				AddBestPracticeResult(results, ref index, Resources.BestPracticesFileThresholdFailure, false);

			// Mapped drives
			if (!BestPracticesService.IsMappedDriveCompliant(localPaths))
				AddBestPracticeResult(results, ref index, Resources.BestPracticesMappedDriveFailure, false);

			// High-churn
			ICollection<string> badFolders;
			if (isSyncNode && !BestPracticesService.IsHighChurnFolderCompliant(syncPaths, out badFolders))
			{
				// One warning per folder the service reports, each with its own index.
				foreach(var badFolder in badFolders)
				{
					string failureMessage = string.Format(CultureInfo.CurrentCulture, Resources.BestPracticesHighChurnFolderFailure, badFolder);
					AddBestPracticeResult(results, ref index, failureMessage, false);
				}
			}

			// Sync/contribution overlap
			if (isSyncNode)
			{
				// Overlap between sync folders and the fragment store is only possible when both
				// roles are set.
				if (isStorageNode && !BestPracticesService.IsSyncAndContributionOverlapCompliant(syncPaths, Model.NodeSettings.Contribution.FragmentStorePath))
					AddBestPracticeResult(results, ref index, Resources.BestPracticesSyncAndContributionOverlapFailure, true);
			}

			// Sync folder overlap
			if (isSyncNode && !BestPracticesService.IsSyncFolderOverlapCompliant(syncPaths))
				AddBestPracticeResult(results, ref index, Resources.BestPracticesSyncFolderOverlapFailure, true);

			// Sync folder/global cache overlap
			string globalCachePath = Model.NodeSettings.Sync.GlobalCachePath;
			// Skipped when no global cache path is configured.
			if (isSyncNode && !string.IsNullOrEmpty (globalCachePath) && !BestPracticesService.IsSyncFolderGlobalCacheOverlapCompliant (syncPaths, globalCachePath))
				AddBestPracticeResult (results, ref index, Resources.BestPracticesSyncFolderGlobalCacheOverlapFailure, true);

			
			// Example: two warnings and one overlap give intro, failures 1 to 3, then the
			// no-continue closing message, five entries in all.
			if (index > 1)
			{
				// If we have some failures add the intro and closing messages.  This makes it more readable in the UI
				results.Insert(0, new BestPracticeResult()
				{
					Index = 0,
					Message = Resources.BestPracticesFailureIntro,
					MustFix = false
				});

				// The intro and closing entries both have MustFix false, so they never change
				// validity.
				string closingMessage = results.Any(result => result.MustFix) ? 
					Resources.BestPracticesClosingMessageNoContinue
					: Resources.BestPracticesClosingMessageAllowContinue;
				results.Add(new BestPracticeResult()
				{
					Index = 0,
					Message = closingMessage,
					MustFix = false
				});
			}

			return results;
		}

		private IEnumerable<ConfigSummary> GenerateSummary ()
		{
			// Rows are ordered machine, bandwidth, then storage and sync sections for each role
			// flag that is set.
			var summaries = new List<ConfigSummary> ();
			GenerateMachinePropertiesSummary (summaries);
			GenerateBandwidthSummary (summaries);

			if ((Model.NodeTypes & NodeTypes.StorageNode) == NodeTypes.StorageNode)
				GenerateStorageSummary (summaries);

			if ((Model.NodeTypes & NodeTypes.SyncNode) == NodeTypes.SyncNode)
				GenerateSyncSummary (summaries);

			return summaries;
		}

		private void GenerateMachinePropertiesSummary (IList<ConfigSummary> summaries)
		{
			// Section headers are rows with a null value and header set.
			AddConfigSummary (summaries, Resources.MachinePropertiesPageName, null, true);
			AddConfigSummary (summaries, Resources.SettingLabelName, Model.NodeName);
			if (!string.IsNullOrEmpty(Model.NodeLocation))
				AddConfigSummary (summaries, Resources.SettingLabelLocation, Model.NodeLocation);
			if (!string.IsNullOrEmpty(Model.NodeDescription))
				AddConfigSummary (summaries, Resources.SettingLabelDescription, Model.NodeDescription);
			if (ShowCustomerSelection) {
				// No customer action shows the service-provider label; otherwise the selected
				// customer's name is shown.
				string customerValue = Model.SelectedCustomerAction == ModelObjectAction.None ? Resources.CustomerLabelServiceProvider : Model.SelectedCustomer.Name;
				AddConfigSummary (summaries, Resources.SettingLabelCustomer, customerValue);
			}
		}

		private void GenerateBandwidthSummary (IList<ConfigSummary> summaries)
		{
			NodeSettings settings = Model.NodeSettings;

			AddConfigSummary (summaries, Resources.SettingHeaderBandwidth, null, true);

			string bandwidthCapacity = string.Format (CultureInfo.CurrentCulture, Resources.SettingBandwidthValue,
				ViewModelUtils.GetBandwidthDisplay (settings.UploadBandwidthCapacity), ViewModelUtils.GetBandwidthDisplay (settings.DownloadBandwidthCapacity));
			AddConfigSummary (summaries, Resources.SettingBandwidthCapabilityLabel, bandwidthCapacity);

			string hours = string.Format (CultureInfo.CurrentCulture, Resources.SettingBandwidthBusinessHoursValue,
				settings.Sync.BusinessHourStartTime.ToShortTimeString(), settings.Sync.BusinessHoursEndTime.ToShortTimeString());
			AddConfigSummary (summaries, Resources.SettingBandwidthBusinessHoursLabel, hours);

			// Business-hours and off-hours rows pair each upload limit with the upload capacity
			// and each download limit with the download capacity.
			string bandwidthValue = GetBandwidthDisplay (settings.Sync.BusinessHoursBandwidth, settings.UploadBandwidthCapacity,
				settings.Sync.BusinessHoursDownloadBandwidth, settings.DownloadBandwidthCapacity);
			AddConfigSummary (summaries, Resources.SettingBandwidthBusinessHoursBandwidthLabel, bandwidthValue);

			bandwidthValue = GetBandwidthDisplay (settings.Sync.OffHoursBandwidth, settings.UploadBandwidthCapacity,
				settings.Sync.OffHoursDownloadBandwidth, settings.DownloadBandwidthCapacity);
			AddConfigSummary (summaries, Resources.SettingBandwidthOffHoursBandwidthLabel, bandwidthValue);
		}

		private void GenerateStorageSummary (IList<ConfigSummary> summaries)
		{
			ContributionSettings settings = Model.NodeSettings.Contribution;
			AddConfigSummary (summaries, Resources.SettingHeaderContribution, null, true);
			AddConfigSummary (summaries, Resources.SettingContributionPath, settings.FragmentStorePath);
			AddConfigSummary (summaries, Resources.SettingContributionPortNumber, settings.Port.ToString (CultureInfo.CurrentCulture));
			// Shows the quota as possibly reduced by OnActivated.
			AddConfigSummary (summaries, Resources.SettingContributionPledge, Util.GetSizeString (Model.SelectedStorageQuota));
		}

		private void GenerateSyncSummary (IList<ConfigSummary> summaries)
		{
			SyncSettings settings = Model.NodeSettings.Sync;
			AddConfigSummary (summaries, Resources.SettingHeaderSync, null, true);
			foreach (SyncFolderMapping mapping in settings.FolderMappings) {
				// One row per mapping, labelled by its remote folder name.
				string display = string.Format (CultureInfo.CurrentCulture, Resources.SettingFolderMappingSummary, mapping.LocalPath, mapping.Direction);
				AddConfigSummary (summaries, mapping.RemoteFolderName, display);
			}
		}

		private void BeginBestPracticesResultsHandler(object sender, EventArgs e)
		{
			// Will be invoked on the dispatcher thread, so go ahead and modify the results here
			bestPracticeResults.Clear();
			// This entry stays first; EndBestPracticesResultsHandler appends after it instead of
			// clearing.
			bestPracticeResults.Add(new BestPracticeResult()
			{
				Message = Resources.BestPracticesStartText,
				MustFix = false,
				Index = 0
			});
		}

		private void EndBestPracticesResultsHandler(object sender, EventArgs e)
		{
			// Will be invoked on the dispatcher thread, so go ahead and modify the results here
			var results = sender as IList<BestPracticeResult>;
			// With no failures, only the success message is appended after the start text.
			if (results.Count == 0)
			{
				bestPracticeResults.Add(new BestPracticeResult()
				{
					Index = 0,
					Message = Resources.BestPracticesClosingMessageSuccess,
					MustFix = false
				});
				return;
			}
			foreach (var result in results)
			{
				bestPracticeResults.Add(result);
			}
		}

		private void EndSummaryGenerationHandler(object sender, EventArgs e)
		{
			var summaries = sender as IEnumerable<ConfigSummary>;
			// Summaries are replaced whole on each activation.
			configSummaries.Clear();
			foreach (var summary in summaries)
			{
				configSummaries.Add(summary);
			}
		}

		private void AddBestPracticeResult(IList<BestPracticeResult> results, ref int index, string message, bool mustFix)
		{
			results.Add(new BestPracticeResult()
			{
				Index = index,
				Message = message,
				MustFix = mustFix
			});
			// The ref counter advances, so the next failure gets the next number.
			index++;
		}

		private void AddConfigSummary(IList<ConfigSummary> summaries, string label, string value, bool header = false)
		{
			summaries.Add(new ConfigSummary()
			{
				Header = header,
				Label = label,
				Value = value
			});
		}
	}
}
