/*
 * Drives the sign-in and registration page, where the user enters an email address and a password.
 * A CredentialsCollectionViewModel holds the typed fields, and each of its change events re-runs
 * EvaluateContext, which sets CredsValid, FormValid and the page's Valid flag. Pressing Next, or
 * opening the page with a cached user name, queues CheckUserIsActivated on the thread pool. That
 * check looks up the user, builds or activates an organization into userOrg and copies the
 * activation state back to the collector. Once the credentials are valid, the user is activated
 * and Model.LogIn succeeds, the page enables Next and moves forward itself.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Velvarel;
using Velvarel.Core;
using Velvarel.Control.Client.Model;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;

namespace Velvarel.Node.Configuration
{
    public class WelcomePageViewModel : ConfigPageViewModel
    {
        #region Constants

        public const string IsErrorPropertyName = "IsError";
        public const string ErrorMessagePropertyName = "ErrorMessage";

        private const string MatchEmailPattern = @"^(([\w-]+\.)+[\w-]+|([a-zA-Z]{1}|[\w-]{2,}))@(([\w-]+\.)+[\w]{2,})$";
        private const string ForumsUrlLink = "https://control.backupnet.example/forums";

        #endregion

        #region Fields

        /// <summary>
        /// Organization produced by the last activation check; it stays null until a check yields
        /// one, and EvaluateCredentialDisplay and the activation state copied back to the collector
        /// depend on it.
        /// </summary>
        private Organization userOrg;

        #endregion

        #region Constructors

        /// <summary>
        /// Seeds the collector from the cached user name and id, blocks Next until the activation
        /// check allows it, and wires every collector change to revalidation.
        /// </summary>
        public WelcomePageViewModel(IMachineConfigModel model, MainWindowViewModel mainWindowViewModel)
            : base(model)
        {
            string existingUserName = Model.NodeSettings.UserNameCache;
            OverlayId existingUserId;
            // The parse result is ignored; CheckUserIsActivated later compares UserId with
            // default(OverlayId) to choose a lookup by id or by name.
            OverlayId.TryParse(Model.NodeSettings.UserIdCache, out existingUserId);

            MainWindowViewModel = mainWindowViewModel;

            // Only the successful path of CheckUserIsActivated sets this back to true.
            MainWindowViewModel.IsMoveNextAllowed = false;
            DisplayName = Resources.WelcomePageName;
            CredentialsCollector =
                new CredentialsCollectionViewModel(Model.CloudAddress)
                    {
                        DescriptionText = string.Empty,
                        UserLabelText = Resources.WelcomePageUserLabel,
                        UserId = existingUserId,
                        UserName = existingUserName,
                        IsActivated = false,
                        ShouldFocus = true
                    };

            CredentialsCollector.FirstNameChanged +=
                FirstNameChanged;
            CredentialsCollector.LastNameChanged +=
                LastNameChanged;
            CredentialsCollector.UserNameChanged +=
                UserNameChanged;
            CredentialsCollector.PasswordChanged +=
                PasswordChanged;
            CredentialsCollector.PasswordConfirmationChanged +=
                PasswordConfirmationChanged;
            // Next requests start the activation check instead of navigating directly; the handler
            // is removed once the check moves the page forward.
            MainWindowViewModel.MoveNextRequested +=
                CheckUserIsActivatedClicked;

            // if there is a user name in settings, then the username should be disabled and the user should be authorized
            if (!string.IsNullOrEmpty(existingUserName))
            {
                CredentialsCollector.IsUserNameEnabled = false;
                // A cached user name means the user has signed in before, so the check runs at
                // once, without waiting for Next.
                CheckUserIsActivatedAsync();
            }

            EvaluateContext();
        }

        #endregion

        #region Properties

        public MainWindowViewModel MainWindowViewModel
        {
            get;
            private set;
        }

        public CredentialsCollectionViewModel CredentialsCollector
        {
            get;
            private set;
        }

        public string ForumsUrl
        {
            get
            {
                return ForumsUrlLink;
            }
        }

        /// <summary>
        /// IsError and ErrorMessage pass the model's values through, so the code raises their
        /// change notifications itself after each model call that can set them.
        /// </summary>
        public bool IsError
        {
            get
            {
                return Model.IsError;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return Model.ErrorMessage;
            }
        }

        public override bool BlockingOnCanProceed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Both are set by EvaluateContext: CredsValid covers the sign-in fields only, FormValid
        /// the fields the current mode requires.
        /// </summary>
        public bool CredsValid
        {
            get;
            set;
        }

        public bool FormValid
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs a blocking login with the typed credentials, refreshes the error bindings and
        /// validity from the model's new state, and returns whether the login connected.
        /// </summary>
        public override bool CanProceed()
        {
            bool connected = Model.LogIn(CredentialsCollector.UserName, CredentialsCollector.Password);

            OnPropertyChanged(IsErrorPropertyName);
            OnPropertyChanged(ErrorMessagePropertyName);
            EvaluateContext();

            return connected;
        }

        /// <summary>
        /// Passing true makes the page's validity depend only on Model.LoggedIn once the user
        /// leaves it.
        /// </summary>
        public override void OnNavigatingAway(NavigationDirection direction)
        {
            EvaluateContext(true);
        }

        protected override void EvaluateContext()
        {
            EvaluateContext(false);
        }

        /// <summary>
        /// While the page is selected, validity follows the form; otherwise only a completed login
        /// counts. Applicable is set to true in every case.
        /// </summary>
        private void EvaluateContext(bool navigatingAway)
        {
            if (Selected && !navigatingAway)
            {
                // Password is read for its length before any null check, so this branch requires a
                // non-null Password.
                bool passwordHasProperLength = CredentialsCollector.Password.Length >= CredentialsCollector.MinimumPasswordLength;
                bool formEmailIsValid = !string.IsNullOrEmpty(CredentialsCollector.UserName) && Regex.IsMatch(CredentialsCollector.UserName, MatchEmailPattern);
                CredsValid = formEmailIsValid && !string.IsNullOrEmpty(CredentialsCollector.Password) && passwordHasProperLength;

                if (CredentialsCollector.IsActivated)
                {
                    // An activated user only signs in, so the email and password rules suffice.
                    FormValid = CredsValid;
                }
                else if (CredentialsCollector.RequiresActivation)
                {
                    // Registration mode additionally requires a first name and two matching,
                    // non-empty password fields of at least the minimum length.
                    bool formFirstNameIsProvided = !string.IsNullOrEmpty(CredentialsCollector.FirstName);
                    bool passwordFieldsHaveValues = !string.IsNullOrEmpty(CredentialsCollector.Password) && !string.IsNullOrEmpty(CredentialsCollector.PasswordConfirmation);
                    bool formPasswordFieldsMatch = CredentialsCollector.Password == CredentialsCollector.PasswordConfirmation;

                    FormValid =
                        formEmailIsValid &&
                         formFirstNameIsProvided &&
                        passwordFieldsHaveValues &&
                        formPasswordFieldsMatch &&
                        passwordHasProperLength;
                }
                // This is for the mobile device case, where they don't need a password to sign up.
                else if (!CredentialsCollector.RequiresActivation)
                {
                    FormValid = formEmailIsValid;
                }

                // The email check is also pushed to the collector so the view can mark the user
                // name field.
                Valid = FormValid && (Model.LoggedIn || formEmailIsValid);
                CredentialsCollector.IsUserNameValid = formEmailIsValid;
            }
            else
            {
                Valid = Model.LoggedIn;
            }

            Applicable = true;
        }

        /// <summary>
        /// Switches between a registration layout and a welcome-back layout with a forgot-password
        /// link; with no organization or an empty user name it changes nothing.
        /// </summary>
        private void EvaluateCredentialDisplay()
        {
            // if there is a registered username but it is not activated, then display like there is no username
            if (userOrg != null && !string.IsNullOrEmpty(CredentialsCollector.UserName) && !CredentialsCollector.IsActivated)
            {
                CredentialsCollector.ShowPassword = true;
                CredentialsCollector.RequiresActivation = true;
                CredentialsCollector.WelcomeInstructions = Resources.WelcomePage_RegistrationInstructions;
            }
            // if there is a user in the model, they are activated, then they can log in
            else if (userOrg != null && !string.IsNullOrEmpty(CredentialsCollector.UserName) && CredentialsCollector.IsActivated)
            {
                CredentialsCollector.ShowPassword = true;
                CredentialsCollector.IsForgotPasswordLinkVisible = true;
                CredentialsCollector.RequiresActivation = false;
                CredentialsCollector.WelcomeInstructions = Resources.WelcomePage_WelcomeBack;
            }
        }

        #endregion

        #region Signal Handlers And Data Binding Helpers

        /// <summary>
        /// Caching the name in node settings means the next construction starts with it and locks
        /// the field.
        /// </summary>
        private void UserNameChanged(object sender, EventArgs e)
        {
            Model.NodeSettings.UserNameCache = CredentialsCollector.UserName;
            EvaluateContext();
        }

        private void PasswordChanged(object sender, EventArgs e)
        {
            EvaluateContext();
        }

        private void FirstNameChanged(object sender, EventArgs e)
        {
            EvaluateContext();
        }

        private void LastNameChanged(object sender, EventArgs e)
        {
            EvaluateContext();
        }

        private void PasswordConfirmationChanged(object sender, EventArgs e)
        {
            EvaluateContext();
        }

        /// <summary>
        /// Picks the organization to activate: a new residential one wrapping a found user, one
        /// created or retrieved by user name when none is held, or the held userOrg with its user
        /// refreshed by name. It then copies every non-empty typed field onto the organization's
        /// user; empty fields keep the existing values, and a null organization is returned
        /// unchanged.
        /// </summary>
        private Organization GetOrganizationForActivation(User user)
        {
            Organization organization;

            if (user != null)
            {
                // If there is no organization created for the device yet, create a new one to be used for setting up user and registering
                organization = new Organization
                {
                    Type = OrganizationType.ResidentialRetail,
                    User = user
                };
            }
            // certain fields can change, but in make sure organization has correct username
            else if (userOrg == null)
            {
                organization = Model.CreateOrRetrieveOrganization(CredentialsCollector.UserName);
            }
            else
            {
                organization = userOrg;
                User newUser = Model.RetrieveUser(CredentialsCollector.UserName);
                if (newUser != null)
                {
                    organization.User = newUser;
                }
            }

            // If an organization was created (always should be if registration is required), update with the information the user typed in
            if (organization != null && organization.User != null)
            {
                // Only typed fields overwrite, so a blank first name never clears a name already
                // stored on the user.
                if (!string.IsNullOrEmpty(CredentialsCollector.FirstName))
                {
                    organization.User.FirstName = CredentialsCollector.FirstName;
                }
                if (!string.IsNullOrEmpty(CredentialsCollector.LastName))
                {
                    organization.User.LastName = CredentialsCollector.LastName;
                }
                if (!string.IsNullOrEmpty(CredentialsCollector.Password))
                {
                    organization.User.Password = CredentialsCollector.Password;
                }
                if (!string.IsNullOrEmpty(CredentialsCollector.PasswordConfirmation))
                {
                    organization.User.ConfirmPassword = CredentialsCollector.PasswordConfirmation;
                }
            }

            return organization;
        }

        /// <summary>
        /// Handler for MoveNextRequested; the work runs off the calling thread so the blocking
        /// model calls do not hold it.
        /// </summary>
        private void CheckUserIsActivatedClicked(object sender, EventArgs e)
        {
            CheckUserIsActivatedAsync();
        }

        private void CheckUserIsActivatedAsync()
        {
            ThreadPool.QueueUserWorkItem(CheckUserIsActivated);
        }

        /// <summary>
        /// Runs on a thread-pool thread. The lookup and activation happen only while the user is
        /// not activated and a user name is present. The finally block then copies the outcome to
        /// the collector and, if everything is valid, advances the page.
        /// </summary>
        private void CheckUserIsActivated(object unused)
        {
            // The page may be disposed before the queued work item starts.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                MainWindowViewModel.IsBusy = true;
                MainWindowViewModel.DisplayProgress = true;

                // Currently the user can hit 'next' while this is still processing and then network is busy anyway so dont allow
                if (!CredentialsCollector.IsActivated && !string.IsNullOrEmpty(CredentialsCollector.UserName))
                {
                    User user = null;
                    // A cached id is preferred; looking up by id lets a changed email on the
                    // server replace the typed name and the cached name.
                    if (CredentialsCollector.UserId != default(OverlayId))
                    {
                        user = Model.RetrieveUser(CredentialsCollector.UserId);
                        // This is an existing user, but the user possibly changed their email address on login page, we should alert user, and update the nodecache with new info.
                        if (user != null && user.Email != CredentialsCollector.UserName)
                        {
                            Model.NodeSettings.UserNameCache = user.Email;
                            CredentialsCollector.UserName = user.Email;
                        }
                    }
                    // This is an existing user that has not cached their user id yet, so we need to retrieve it via the username.
                    else if (!string.IsNullOrEmpty(CredentialsCollector.UserName))
                    {
                        // With no cached id, the name lookup also stores the found id through
                        // Model.SetUserId.
                        user = Model.RetrieveUser(CredentialsCollector.UserName);
                        if (user != null)
                            Model.SetUserId(user.Id); //this makes sure they have the correct UserID cached after registration
                    }

                    Organization organization = GetOrganizationForActivation (user);

                    // Activation is attempted only with a complete registration form; a null
                    // result keeps the previous userOrg.
                    if (CredentialsCollector.RequiresActivation && !string.IsNullOrEmpty(CredentialsCollector.FirstName) &&
                        !string.IsNullOrEmpty(CredentialsCollector.Password) && !string.IsNullOrEmpty(CredentialsCollector.PasswordConfirmation))
                    {
                        Organization returnOrg = Model.ActivateUser(organization);
                        // Only update the organization to the one returned if it is not null, otherwise there was a failure to connect
                        if (returnOrg != null)
                        {
                            userOrg = returnOrg;
                        }          
                    }
                    else
                    {
                        // Without a complete registration form the organization is kept as is, so
                        // its user's Activated flag decides the next state.
                        userOrg = organization;
                    }
                }

                // The lookups and activation may set the model's error state, so the bindings are
                // told to reread it.
                OnPropertyChanged(IsErrorPropertyName);
                OnPropertyChanged(ErrorMessagePropertyName);
            }
            finally
            {
                MainWindowViewModel.DisplayProgress = false;
                MainWindowViewModel.IsBusy = false;

                // These values are copied even when the try block throws; without an organization
                // and user, the collector is marked not activated.
                if (userOrg != null && userOrg.User != null)
                {
                    CredentialsCollector.IsActivated = userOrg.User.Activated;
                    CredentialsCollector.MinimumPasswordLength = userOrg.User.MinimumPasswordLength;
                    CredentialsCollector.IsUserNameEnabled = false; // Once they get to this point, never let them change the user name.
                }
                else
                {
                    CredentialsCollector.IsActivated = false;
                }

                // The display mode is updated first, so that EvaluateContext sees the new
                // RequiresActivation when it picks its validation rules.
                EvaluateCredentialDisplay();
                EvaluateContext();
                // CanProceed runs only when the first two conditions hold and performs the actual
                // login. IsMoveNextAllowed must be set before MoveNext because the constructor
                // cleared it.
                if (CredsValid && CredentialsCollector.IsActivated && CanProceed())
                {
                    CredentialsCollector.IsUserNameEnabled = false;

                    // if not connecting when credentials are valid, might be failure to connect errors
                    MainWindowViewModel.IsMoveNextAllowed = true;
                    MainWindowViewModel.MoveNext(); // Move forward when all finished processing.
                    MainWindowViewModel.MoveNextRequested -= CheckUserIsActivatedClicked; // Allow this to move 'next' even if network is busy
                }
            }
        }
        #endregion
    }
}
