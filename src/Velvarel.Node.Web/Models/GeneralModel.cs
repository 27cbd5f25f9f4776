/*
 * Supports the general settings page. LoadFromNode fills the model from a node and SaveToNode
 * writes name, location, customer and the service flags back. The bound CustomerIdString records
 * whether the customer is self, new or an existing id. CreateOrSetCustomerIfNeeded turns that
 * choice into a CustomerId, so it must run after binding and before SaveToNode.
 */
namespace Velvarel.Node.Web.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Velvarel.Core;
    using Resources = Velvarel.Node.Web.Resources;
    using Utility;
    using Api;
    using Control.Client.Model;

    public class GeneralModel : MasterViewModel
    {
        /// <summary>
        /// Records the form's customer choice. Only CreateOrSetCustomerIfNeeded acts on it, and
        /// Existing leaves CustomerId as it is.
        /// </summary>
        private enum CustomerTypeEnum
        {
            New = 1,
            Self = 2,
            Existing = 3
        };

        /// <summary>
        /// Existing is the default, so a CustomerId assigned directly, as LoadFromNode does,
        /// survives CreateOrSetCustomerIfNeeded.
        /// </summary>
        public GeneralModel()
        {
            // Default to existing.
            CustomerType = CustomerTypeEnum.Existing;
        }

        public NodeRole DeviceType { get; set; }
        public OverlayId? CustomerId { get; set; }
        public bool ShowCustomerDropDown { get; set; }
        /// <summary>
        /// The getter gives null for both Self and New, since neither has an id. Apart from the
        /// constructor, only the setter changes CustomerType.
        /// </summary>
        public string CustomerIdString
        {
            get { return CustomerId == null ? null : CustomerId.ToString(); }
            set
            {
                // Null, empty or "self" all mean no customer.
                if (string.IsNullOrEmpty(value) || value == "self")
                {
                    CustomerId = null;
                    CustomerType = CustomerTypeEnum.Self;
                }
                else if (value == "new")
                {
                    CustomerId = null;
                    CustomerType = CustomerTypeEnum.New;
                }
                else
                {
                    OverlayId customerId;
                    // Any other text must parse as an OverlayId, or ArgumentException is thrown
                    // with CustomerId and CustomerType left unchanged.
                    if (!OverlayId.TryParse(value, out customerId))
                    {
                        throw new ArgumentException("Could not convert to OverlayId");
                    }

                    CustomerId = customerId;
                    CustomerType = CustomerTypeEnum.Existing;
                }
            }
        }

        public IEnumerable<Customer> CustomerList { get; set; }
        public string NewCustomerEmail { get; set; }
        public string NewCustomerDescription { get; set; }
        public string NewCustomerName { get; set; }
        public IEnumerable<string> NodeNames { get; private set; }
        public string ContributionMessage { get; set; }
        public string SavedDeviceType { get; set; }
        public bool IsNasDevice { get; private set; }
        private CustomerTypeEnum CustomerType { get; set; }

        public void LoadFromNode(Velvarel.Node.Api.Node node, int completedStep, bool isOobe)
        {
            base.LoadFromNode(node, "general", completedStep, isOobe);

            CustomerId = node.CustomerId;
            ButtonLabel = isOobe ? string.Format("{0}: {1}", Resources._.Step2, Resources._.Environment) : Resources._.Apply;

            IsSyncNode = node.SyncService.Enabled;
            IsStorageNode = node.ContributionService.Enabled;
            if (node.ContributionService.Enabled && node.SyncService.Enabled)
            {
                DeviceType = NodeRole.SyncAndContribute;
            }
            else if (node.ContributionService.Enabled) 
            {
                DeviceType = NodeRole.Contribute;
            }
            else if (node.SyncService.Enabled)
            {
                DeviceType = NodeRole.Sync;
            }
            else // no contribution or sync enabled
            {
                // With neither service enabled, a role is proposed: SyncAndContribute if the
                // contribution port can be configured, otherwise Sync. The matching flags are set
                // so that a later SaveToNode enables those services.
                if (PortMappingHelper.Instance.CanConfigureContributionPort())
                {
                    DeviceType = NodeRole.SyncAndContribute;
                    IsStorageNode = IsSyncNode = true;
                }
                else 
	            {
                    DeviceType = NodeRole.Sync;
                    IsSyncNode = true;
	            }
            }

            // Leaves out this node by id. Where and Select run lazily each time NodeNames is
            // enumerated.
            NodeNames = node.GetExistingNodes().Where(n => n.Id != node.NodeId).Select(n => n.Name);
            IsNasDevice = node.IsNasDevice;
        }

        public override void SaveToNode(Velvarel.Node.Api.Node node)
        {
            node.Name = DeviceName;
            node.Location = DeviceLocation;
            // CustomerId is written as it stands, so a new customer must already have been created
            // by CreateOrSetCustomerIfNeeded.
            node.CustomerId = CustomerId;
            node.SyncService.Enabled = IsSyncNode;
            node.ContributionService.Enabled = IsStorageNode;

            base.SaveToNode(node);
        }

        public IEnumerable<SelectListItem> GetCustomerSelectList()
        {
            // The fixed values "self" and "new" are the sentinels the CustomerIdString setter
            // checks for. Customers follow in list order, with their id text as the value. A null
            // CustomerList throws when enumerated.
            var ret = new List<SelectListItem>
                          {
                              new SelectListItem {Text = string.Format("<{0}>", Resources._.Self), Value = "self"},
                              new SelectListItem
                                  {
                                      Text = string.Format("<{0}>", Resources._.CreateNew),
                                      Value = "new"
                                  } 
                          };

            foreach (var item in CustomerList)
            {
                ret.Add(new SelectListItem { Text = item.Name, Value = item.Id.ToString() });
            }

            return ret;
        }

        public void CreateOrSetCustomerIfNeeded(Velvarel.Node.Api.Node node)
        {
            // New creates the customer on the node from the three NewCustomer fields and keeps the
            // returned id. Self clears the id.
            if (CustomerType == CustomerTypeEnum.New)
            {
                var customer = new Customer { Name = NewCustomerName, Description = NewCustomerDescription, ContactEmail = NewCustomerEmail };
                var createdCustomer = node.CreateCustomer(customer);
                CustomerId = createdCustomer.Id;
            }
            else if (CustomerType == CustomerTypeEnum.Self)
            {
                CustomerId = null;
            }
        }
    }
}
