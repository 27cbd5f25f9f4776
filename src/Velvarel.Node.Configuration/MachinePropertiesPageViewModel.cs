/*
 * Edits the node's name, location and description and the customer it belongs to, and records the
 * result of validating them in the page's Valid flag and ErrorMessage. The text setters trim
 * input, write it straight into the model and re-validate. When discovery completes,
 * ModelDiscoveryCompletedHandler fills ModelObjectList with a service provider entry. When
 * customer selection is shown, it also adds a create-new entry and one entry per model customer,
 * then selects the entry that matches the model's saved customer action. EvaluateContext combines
 * name presence and uniqueness, a non-empty name for a new customer, and a contact email pattern
 * check.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Velvarel.Node.Application;

    public class MachinePropertiesPageViewModel : ModelObjectPageViewModel
    {
        #region Fields

        public const string NamePropertyName = "Name";
        public const string LocationPropertyName = "Location";
        public const string DescriptionPropertyName = "Description";
        public const string ErrorMessagePropertyName = "ErrorMessage";

        /// <summary>
        /// Email validation - standard regex.
        /// </summary>
        private string emailRegExPattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$";

        private string errorMessage;
        #endregion

        public MachinePropertiesPageViewModel(IMachineConfigModel model)
            : base(model)
        {
            DisplayName = Velvarel.Node.Configuration.Properties.Resources.MachinePropertiesPageName;
            IntroLabelText = Velvarel.Node.Configuration.Properties.Resources.MachinePropertiesIntroLabel;
            CustomerIntroLabelText = Velvarel.Node.Configuration.Properties.Resources.MachinePropertiesCustomerIntroLabel;
            EvaluateContext();
        }

        #region Public Properties

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }

            private set
            {
                // Only a changed message raises a notification, so repeated validations with the
                // same outcome raise nothing.
                if (errorMessage != value)
                {
                    errorMessage = value;
                    OnPropertyChanged(ErrorMessagePropertyName);
                }
            }
        }

        public string Name
        {
            get { return Model.NodeName; }
            
            set
            {
                // Input is trimmed before it reaches the model, and every assignment re-validates
                // the page.
                Model.NodeName = value.Trim();
                OnPropertyChanged(NamePropertyName);
                EvaluateContext();
            }
        }

        public string Location
        {
            get { return Model.NodeLocation; }
           
            set
            {
                Model.NodeLocation = value.Trim();
                OnPropertyChanged(LocationPropertyName);
                EvaluateContext();
            }
        }

        public string Description
        {
            get { return Model.NodeDescription; }
            
            set
            {
                Model.NodeDescription = value.Trim();
                OnPropertyChanged(DescriptionPropertyName);
                EvaluateContext();
            }
        }

        public string IntroLabelText { get; set; }

        public string CustomerIntroLabelText { get; set; }
        #endregion

        protected override void SaveSelectedModelObject(ModelObjectViewModel selectedModelObject)
        {
            // The selection is expected to be a CustomerViewModel; both its customer and the
            // chosen action are written to the model.
            Model.SelectedCustomer = (selectedModelObject as CustomerViewModel).Customer;
            Model.SelectedCustomerAction = selectedModelObject.Action;
        }

        protected override void EvaluateContext()
        {
            // Cleared first so a message from an earlier failed check disappears; IsNameValid sets
            // it again if the name still fails.
            ErrorMessage = null;
            bool isCreateNewValid = false;
            // An empty or missing contact email counts as valid; only a non-empty one is matched
            // against the pattern.
            bool isContactEmailValid = true;

            if (SelectedModelObject != null)
            {
                // A create-new entry needs a name and any other action passes. With nothing
                // selected, the page is invalid.
                if (SelectedModelObject.Action == ModelObjectAction.CreateNew)
                {
                    isCreateNewValid = !string.IsNullOrEmpty(SelectedModelObject.Name);
                }
                else
                {
                    isCreateNewValid = true;
                }
            }

            if (SelectedModelObject != null && !string.IsNullOrEmpty(SelectedModelObject.ContactEmail))
            {
                Regex validateEmailRegex = new Regex(emailRegExPattern, RegexOptions.IgnoreCase);
                isContactEmailValid = validateEmailRegex.IsMatch(SelectedModelObject.ContactEmail);
            }

            // IsNameValid comes first in the && chain, so it always runs and its ErrorMessage is
            // set even when the other checks fail.
            Valid = IsNameValid() && isCreateNewValid && isContactEmailValid;

            Applicable = true;
        }

        #region Protected Methods

        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            // Defaults the name to the machine name only for a new configuration that has no name
            // yet. The Name setter trims it and re-validates.
            if (!Model.IsExistingConfig && string.IsNullOrEmpty(Name))
            {
                Name = Environment.MachineName;
            }

            OnPropertyChanged(NamePropertyName);
            OnPropertyChanged(LocationPropertyName);
            OnPropertyChanged(DescriptionPropertyName);

            OnPropertyChanged("ShowCustomerSelection");

            ModelObjectList.Clear();

            // The service provider, if one exists
            var tempCustomerForDisplay = new CustomerViewModel(null);
            try
            {
                tempCustomerForDisplay.DisplayName = Velvarel.Node.Configuration.Properties.Resources.CustomerLabelServiceProvider;
                tempCustomerForDisplay.Action = ModelObjectAction.Keep;
                ModelObjectList.Add(tempCustomerForDisplay);
            }
            catch
            {
                tempCustomerForDisplay.Dispose();
                throw;
            }

            // Without customer selection only the service provider entry exists and the model's
            // action is forced to Keep, so that entry is the one selected below.
            if (!ShowCustomerSelection)
            {
                Model.SelectedCustomerAction = ModelObjectAction.Keep;
            }
            else
            {
                // Create new option
                tempCustomerForDisplay = new CustomerViewModel(null);
                try
                {
                    tempCustomerForDisplay.DisplayName = Velvarel.Node.Configuration.Properties.Resources.CreateNewLabel;
                    tempCustomerForDisplay.Action = ModelObjectAction.CreateNew;
                    ModelObjectList.Add(tempCustomerForDisplay);
                }
                catch
                {
                    tempCustomerForDisplay.Dispose();
                    throw;
                }

                // The parent customer(s), if any
                foreach (var customer in Model.Customers)
                {
                    tempCustomerForDisplay = new CustomerViewModel(customer);
                    try
                    {
                        ModelObjectList.Add(tempCustomerForDisplay);
                    }
                    catch
                    {
                        tempCustomerForDisplay.Dispose();
                        throw;
                    }
                }
            }

            ModelObjectViewModel viewObjectToSelect;

            if (Model.SelectedCustomerAction != ModelObjectAction.UseExisting)
            {
                // Finds the single entry whose Action equals the model's action, for example the
                // service provider for Keep or the create-new entry for CreateNew.
                viewObjectToSelect =
                    ModelObjectList.SingleOrDefault(modelObject => Model.SelectedCustomerAction == modelObject.Action);
                // The name, description and contact email of a new customer entered earlier are
                // copied onto the create-new entry, skipping null fields.
                if (Model.SelectedCustomerAction == ModelObjectAction.CreateNew && Model.SelectedCustomer != null)
                {
                    if (Model.SelectedCustomer.Name != null)
                    {
                        viewObjectToSelect.Name = Model.SelectedCustomer.Name;
                    }
                    if (Model.SelectedCustomer.Description != null)
                    {
                        viewObjectToSelect.Description = Model.SelectedCustomer.Description;
                    }
                    if (Model.SelectedCustomer.ContactEmail != null)
                    {
                        viewObjectToSelect.ContactEmail = Model.SelectedCustomer.ContactEmail;
                    }
                }
            }
            else
            {
                // UseExisting selects the customer entry with the model's customer id. The cast
                // relies on every listed entry being a CustomerViewModel, as all those added above
                // are.
                viewObjectToSelect =
                    ModelObjectList.SingleOrDefault(modelObject => Model.SelectedCustomer.Id == ((CustomerViewModel)modelObject).Customer.Id);
            }

            SelectedModelObjectIndex = ModelObjectList.IndexOf(viewObjectToSelect);

            EvaluateContext();
        }

        #endregion

        #region Private Methods

        private bool IsNameValid()
        {
            if (string.IsNullOrEmpty(Name))
            {
                ErrorMessage = Velvarel.Node.Configuration.Properties.Resources.MachineNameRequired;
                return false;
            }

            // Catches names made only of whitespace, which IsNullOrEmpty lets through.
            string trimmedName = Name.Trim();

            if (trimmedName.Length == 0)
            {
                ErrorMessage = Velvarel.Node.Configuration.Properties.Resources.MachineNameRequired;
                return false;
            }

            var unique = true;

            if (Model.IsExistingConfig)
            {
                // For an existing configuration, the node's own entry, located by
                // NodeSettings.NodeId, is excluded. Keeping the current name is therefore allowed,
                // while another node's name is rejected.
                var existingId = Model.NodeSettings.NodeId;
                var existingNode = Model.ExistingNodes.First(n => n.Id == existingId);
                unique = !Model.ExistingNodes.Any(n => n.Name == trimmedName && n != existingNode);
            }
            else
            {
                // For a new configuration, any existing node with the same name fails, and a null
                // node list counts as unique. The == comparison is case-sensitive, so "alpha" does
                // not clash with an existing "Alpha".
                unique = Model.ExistingNodes != null ? !Model.ExistingNodes.Any(n => n.Name == Name) : true;
            }

            // A duplicate name sets the uniqueness message; a unique name leaves ErrorMessage as
            // EvaluateContext cleared it.
            if (!unique)
            {
                ErrorMessage = Velvarel.Node.Configuration.Properties.Resources.UniqueMachineNameRequired;
            }

            return unique;
        }

        #endregion
    }
}
