/*
 * Lets the user choose between creating a new node, restoring an existing one, or keeping an
 * existing configuration in sync; for a restore it also picks a customer and one of that
 * customer's nodes. When model discovery completes, ModelDiscoveryCompletedHandler rebuilds
 * customerNodesTable, which maps each customer id to view models of that customer's discovered
 * nodes. Only customers that own at least one node are listed, with the service provider first.
 * Selecting a customer index refills nodesForRestore from the table and clamps the node index, and
 * every change re-runs EvaluateContext. CanProceed hands the chosen install type and, for a
 * restore, the selected node id to the model, then re-announces the model's error state.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Velvarel.Core;
    using Velvarel.Control.Client.Model;
    using Velvarel.Node.Application;

    public class InstallTypePageViewModel : ConfigPageViewModel
    {
        #region Fields

        public const string InstallTypePropertyName = "InstallType";
        public const string IsCreateNewPropertyName = "IsCreateNew";
        public const string IsRestorePropertyName = "IsRestore";
        public const string SelectedCustomerIndexPropertyName = "SelectedCustomerIndex";
        public const string SelectedNodeIndexPropertyName = "SelectedNodeIndex";
        public const string IsErrorPropertyName = "IsError";
        public const string ErrorMessagePropertyName = "ErrorMessage";
        public const string CustomersForRestorePropertyName = "CustomersForRestore";
        public const string NodesForRestorePropertyName = "NodesForRestore";

        private InstallType installType = InstallType.Create;
        /// <summary>
        /// Backing lists for the customer and node choices. Each is built with a callback that
        /// raises the matching property change, and positions here line up with
        /// SelectedCustomerIndex and SelectedNodeIndex.
        /// </summary>
        private NotifyChangesCollection<CustomerViewModel> customersForRestore; 
        private NotifyChangesCollection<NodeViewModel> nodesForRestore; 
        /// <summary>
        /// Keyed by customer id, with the default OverlayId used as the service provider's key. It
        /// holds entries only for customers that have nodes and is cleared on each discovery.
        /// </summary>
        private Dictionary<OverlayId, IEnumerable<NodeViewModel>> customerNodesTable;
        private int selectedCustomerIndex;
        private int selectedNodeIndex;

        #endregion

        public InstallTypePageViewModel(IMachineConfigModel model)
            : base(model)
        {
            DisplayName = Velvarel.Node.Configuration.Properties.Resources.InstallTypePageName;

            customersForRestore = new NotifyChangesCollection<CustomerViewModel>(() => OnPropertyChanged(CustomersForRestorePropertyName));
            nodesForRestore = new NotifyChangesCollection<NodeViewModel>(() => OnPropertyChanged(NodesForRestorePropertyName));
            customerNodesTable = new Dictionary<OverlayId, IEnumerable<NodeViewModel>>();

            // Setting the property raises the change notifications. Because the value differs from
            // the Create default, the setter also runs EvaluateContext.
            if (Model.IsExistingConfig)
            {
                // Auto sync is the only option for InstallType in the existing config scenario,
                // Therefore no need to evaluate context here.
                InstallType = InstallType.SyncExisting;
                
            }

            SyncMoreInfo = new InfoBubbleViewModel();
            SyncMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
            SyncMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.InstallTypePageSyncMoreInfo;

            RestoreMoreInfo = new InfoBubbleViewModel();
            RestoreMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
            RestoreMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.InstallTypePageRestoreMoreInfo;

            // No customers are loaded at construction, so this leaves the page not applicable and
            // invalid until discovery fills the lists.
            EvaluateContext();
        }

        #region Public Properties
        
        public InfoBubbleViewModel SyncMoreInfo { get; private set; }

        public InfoBubbleViewModel RestoreMoreInfo { get; private set; }

        public InstallType InstallType
        {
            get { return installType; }

            set
            {
                // Assigning the current value does nothing, so no notifications are raised and no
                // re-evaluation happens.
                if (installType != value)
                {
                    installType = value;
                    OnPropertyChanged(InstallTypePropertyName);

                    // Update the other properties as well, since their values may have changed
                    OnPropertyChanged(IsCreateNewPropertyName);
                    OnPropertyChanged(IsRestorePropertyName);

                    EvaluateContext();
                }
            }
        }

        public bool IsCreateNew
        {
            get { return installType == InstallType.Create; }

            // Assigning false is ignored, and only true switches the install type; IsRestore
            // behaves the same way.
            set
            {
                if (value)
                {
                    InstallType = InstallType.Create;
                }
            }
        }

        public bool IsRestore
        {
            get { return InstallType == InstallType.Restore; }

            set
            {
                if (value)
                {
                    InstallType = InstallType.Restore;
                }
            }
        }

        public IList<CustomerViewModel> CustomersForRestore
        {
            // Returns a new list on every read, so callers get a snapshot and cannot change the
            // backing collection.
            get { return new List<CustomerViewModel>(customersForRestore); }
        }

        public IList<NodeViewModel> NodesForRestore
        {
            get { return new List<NodeViewModel>(nodesForRestore); }
        }

        public int SelectedCustomerIndex
        {
            get
            {
                return selectedCustomerIndex;
            }

            set
            {
                // The check below prevents problems with the ComboBox calling EvaluateContext during ScrollIntoView operation
                if (value == -1) return;

                selectedCustomerIndex = value;
                OnPropertyChanged(SelectedCustomerIndexPropertyName);

                // With no valid customer selected, the lookup uses the default OverlayId, which is
                // the service provider's key. The indexer below requires the key to be present in
                // the table.
                var customerId = SelectedCustomer == null
                    ? new OverlayId()
                    : SelectedCustomer.Customer.Id;

                nodesForRestore.Clear();
                foreach (var node in customerNodesTable[customerId])
                {
                    nodesForRestore.Add(node);
                }

                // If the previously selected node index was invalid relative to the new
                //  node list, select the first node.
                SelectedNodeIndex = SelectedNodeIndex > NodesForRestore.Count - 1 ? 0 : SelectedNodeIndex;

                EvaluateContext();
            }
        }

        public int SelectedNodeIndex
        {
            get
            {
                return selectedNodeIndex;
            }

            set
            {
                // The check below prevents problems with the ComboBox calling EvaluateContext during ScrollIntoView operation
                if (value == -1) return;

                selectedNodeIndex = value;
                OnPropertyChanged(SelectedNodeIndexPropertyName);

                EvaluateContext();
            }
        }


        /// <summary>
        /// Null when the index is outside the current list, for example before discovery or after
        /// the list shrinks.
        /// </summary>
        public CustomerViewModel SelectedCustomer
        {
            get
            {
                return
                    SelectedCustomerIndex < 0 ||
                    SelectedCustomerIndex >= customersForRestore.Count
                        ? null
                        : customersForRestore[SelectedCustomerIndex];
            }
        }

        public NodeViewModel SelectedNode
        {
            get
            {
                return
                    SelectedNodeIndex < 0 ||
                    SelectedNodeIndex >= nodesForRestore.Count
                        ? null
                        : nodesForRestore[SelectedNodeIndex];
            }
        }

        public bool IsError
        {
            get { return Model.IsError; }
        }

        public string ErrorMessage
        {
            get { return Model.ErrorMessage; }
        }

        /// <summary>
        /// Only the restore choice blocks when proceeding.
        /// </summary>
        public override bool BlockingOnCanProceed
        {
            get { return IsRestore; }
        }

        #endregion

        #region Public Methods

        public override bool CanProceed()
        {
            // The node id stays null for Create and SyncExisting, and also for Restore when no
            // node is selected.
            OverlayId? nodeId = null;
            if (IsRestore)
            {
                if (SelectedNode != null)
                {
                    nodeId = SelectedNode.Id;
                }
            }

            // The model's result is returned unchanged. Its error flag and message are
            // re-announced first, so a failure shows on the page.
            var retVal = Model.SetInstallType(InstallType, nodeId);
            OnPropertyChanged(IsErrorPropertyName);
            OnPropertyChanged(ErrorMessagePropertyName);
            EvaluateContext();

            return retVal;
        }

        public override void OnNavigatingAway(NavigationDirection direction)
        {
            // Navigating away relaxes the restore check to Model.RestoreNodeDiscovered instead of
            // requiring current selections.
            EvaluateContext(true);
        }

        public override void OnActivated()
        {
            EvaluateContext(false);
        }

        #endregion

        #region Protected Methods

        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            nodesForRestore.Clear();
            customersForRestore.Clear();
            customerNodesTable.Clear();

            // The entry with no customer represents the service provider. It is disposed if it has
            // no nodes or if adding it throws, because then it never reaches the list.
            var tempCustomerForDisplay = new CustomerViewModel(null);
            try
            {
                tempCustomerForDisplay.DisplayName = Velvarel.Node.Configuration.Properties.Resources.CustomerLabelServiceProvider;

                // Add the service provider as customer and its associated nodes to the table
                if (PopulateCustomerNodesTable(tempCustomerForDisplay.Customer))
                {
                    customersForRestore.Add(tempCustomerForDisplay);
                }
                else
                {
                    tempCustomerForDisplay.Dispose();
                }
            }
            catch
            {
                tempCustomerForDisplay.Dispose();
                throw;
            }

            // Add actual customers and their associated nodes to the table
            foreach (var customer in Model.Customers)
            {
                // Customers without nodes are neither put in the table nor listed, so every listed
                // customer has a table entry.
                if (PopulateCustomerNodesTable(customer))
                {
                    var customerForDisplay = new CustomerViewModel(customer);
                    try
                    {
                        customersForRestore.Add(customerForDisplay);
                    }
                    catch
                    {
                        customerForDisplay.Dispose();
                        throw;
                    }
                }
            }

            if (customersForRestore.Count > 0)
            {
                // For example, an index of 2 with only two customers left becomes 0.
                if (SelectedCustomerIndex > customersForRestore.Count - 1)
                {
                    SelectedCustomerIndex = 0;
                }
                else
                {
                    // if the current SelectedCustomerIndex is valid after node rediscovery,
                    // force a SelectedCustomerIndex change event to trigger nodes list refresh
                    SelectedCustomerIndex = SelectedCustomerIndex;
                }
            }

            EvaluateContext();
        }

        protected override void EvaluateContext()
        {
            EvaluateContext(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Evaluates the state of the InstallTypePageViewModel.
        /// </summary>
        /// <param name="navigatingAway">If we are trying to validate the VM/UI state in response to a change instigated by navigation away from the VM/UI.
        /// This is important, since some of our validation checks (in particular the SelectedCustomer/SelectedNode check in the Restore case)
        /// will not pass in this case (because the causes the check to fail are a direct result of user navigation, not an inconsistency in VM/UI state),
        /// but that check is required when simply refreshing the state of the VM/UI.</param>
        private void EvaluateContext(bool navigatingAway)
        {
            // With no listed customers or no discovered nodes, the page is neither applicable nor
            // valid, whatever the install type.
            if (customersForRestore.Count == 0)
            {
                // overlay is mandatory item for restore, if not found, set Applicable to false.
                Applicable = false;
                Valid = false;
                return;
            }

            var discoveredNodes = Model.ExistingNodes.Count(); 
            if (discoveredNodes == 0)
            {
                Applicable = false;
                Valid = false;
                return;
            }

            switch (InstallType)
            {
                case InstallType.Create:
                    // no restore/import settings required
                    Valid = true;
                    Applicable = true;
                    break;

                case InstallType.SyncExisting:
                    // Syncing an existing configuration is valid but marked not applicable.
                    Valid = true;
                    Applicable = false;
                    break;

                case InstallType.Restore:
                    // The condition groups as (Selected && !navigatingAway). In that case both a
                    // customer and a node must be selected; otherwise validity comes from
                    // Model.RestoreNodeDiscovered.
                    Valid = Selected && !navigatingAway ? SelectedCustomer != null && SelectedNode != null : Model.RestoreNodeDiscovered;
                    Applicable = true;
                    break;
            }
        }

        private bool PopulateCustomerNodesTable(Customer customer)
        {
            // The query is lazy and is enumerated twice, by Count and by the loop, each time
            // re-filtering Model.ExistingNodes. A node matches on its own customer id; a node with
            // no customer id goes to the customer whose id is the default OverlayId.
            var selectedNodes = Model.ExistingNodes.Where(node => node.CustomerId == customer.Id || (!node.CustomerId.HasValue && customer.Id == new OverlayId()));   // CustomerId equals empty GUID in case of service provider
            if (selectedNodes.Count() > 0)
            {
                var nodeList = new List<NodeViewModel>();
                foreach (Node node in selectedNodes)
                {
                    nodeList.Add(new NodeViewModel(node));
                }
                // Dictionary.Add throws on a duplicate customer id, and the table is cleared at
                // the start of each discovery.
                customerNodesTable.Add(customer.Id, nodeList);
                return true;
            }
            return false;
        }

        #endregion
    }
}
