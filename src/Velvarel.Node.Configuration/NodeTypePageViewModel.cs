/*
 * Backs the wizard page where the user picks sync and/or storage roles, which are kept as flag
 * bits in Model.NodeTypesDesired and read back through two bool properties. Each setter flips one
 * bit, raises its change notification and re-runs EvaluateContext, so the page is valid only while
 * at least one role is chosen. On first activation of a new configuration, OnActivated asks the
 * port mapper for port status and turns the storage role on when any device is reported. When
 * model discovery completes, both role properties are re-announced so bound views pick up the
 * loaded values.
 */
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using Velvarel.Core;
using Velvarel.Storage.Node.Contribution;
using log4net;
using System;

namespace Velvarel.Node.Configuration
{
	public class NodeTypePageViewModel : ConfigPageViewModel
	{
		private static readonly ILog log = LogManager.GetLogger (typeof(NodeTypePageViewModel));
		public const string IsSyncNodePropertyName = "IsSyncNode";
		public const string IsStorageNodePropertyName = "IsStorageNode";
		private bool haveSetContributionDefault;
		private IPortMapper portMapper;

		public NodeTypePageViewModel (IMachineConfigModel model, IPortMapper portMapper = null)
			: base (model)
		{
			DisplayName = Resources.NodeTypePageName;
			this.portMapper = portMapper;

			SyncMoreInfo = new InfoBubbleViewModel ();
			SyncMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.OpenIcon;
			SyncMoreInfo.Message = Resources.NodeTypePageSyncMoreInfo;
			ContributionMoreInfo = new InfoBubbleViewModel ();
			ContributionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.OpenIcon;
			ContributionMoreInfo.Message = Resources.NodeTypePageContributionMoreInfo;

			EvaluateContext ();
		}

		public InfoBubbleViewModel SyncMoreInfo { get; private set; }

		public InfoBubbleViewModel ContributionMoreInfo { get; private set; }

		public override string BusyMessage {
			get { return Resources.NodeTypePageBusyMessage; }
		}

		public override bool BlockingOnActivated {
			get { return true; }
		}

		public bool IsSyncNode {
			// Masks out one bit, so the result is true whether or not the storage bit is also set;
			// for example SyncNode|StorageNode still reads true here.
			get { return (Model.NodeTypesDesired & NodeTypes.SyncNode) == NodeTypes.SyncNode; }
			set {
				// Returning early when the value is unchanged avoids redundant notifications and a
				// needless re-evaluation.
				if (IsSyncNode != value) {
					if (value)
						Model.NodeTypesDesired = Model.NodeTypesDesired | NodeTypes.SyncNode;
					else
						Model.NodeTypesDesired = Model.NodeTypesDesired & ~NodeTypes.SyncNode;
					OnPropertyChanged (IsSyncNodePropertyName);
					EvaluateContext ();
				}
			}
		}

		public bool IsStorageNode {
			get { return (Model.NodeTypesDesired & NodeTypes.StorageNode) == NodeTypes.StorageNode; }
			set {
				if (IsStorageNode != value) {
					if (value)
						Model.NodeTypesDesired = Model.NodeTypesDesired | NodeTypes.StorageNode;
					else
						Model.NodeTypesDesired = Model.NodeTypesDesired & ~NodeTypes.StorageNode;
					OnPropertyChanged (IsStorageNodePropertyName);
					EvaluateContext ();
				}
			}
		}

		public override void OnActivated ()
		{
			// Skipped for an existing configuration, after the first attempt, or without a port
			// mapper, so a later activation never overrides a choice the user made.
			if (Model.IsExistingConfig || haveSetContributionDefault || portMapper == null)
				return;

			// Set before the call so a failing port query is not retried on the next activation.
			haveSetContributionDefault = true;
			try {
				var portStatus = portMapper.GetEnablePortStatus ();
				// Going through the IsStorageNode setter rather than the model also raises the
				// property change and re-evaluates validity.
				if (portStatus.DeviceCount > 0)
					IsStorageNode = true;
			} catch (Exception ex) {
				// Fatal exceptions are rethrown; any other failure is only logged, and the page
				// keeps the current role selection.
				if (ExceptionUtil.IsFatal (ex))
					throw;

				log.InfoFormat ("Not able to set the contribution default. {0}", ex);
			}
		}

	    protected override void EvaluateContext ()
		{
		    Valid = Model.NodeTypesDesired != NodeTypes.None;
			Applicable = true;
		}

		protected override void ModelDiscoveryCompletedHandler (object sender, EventArgs e)
		{
			// Discovery can change NodeTypesDesired behind the page, so both bindings are
			// refreshed and validity recomputed.
			OnPropertyChanged (IsSyncNodePropertyName);
			OnPropertyChanged (IsStorageNodePropertyName);
			EvaluateContext ();
		}
	}
}
