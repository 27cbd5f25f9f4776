/*
 * Holds the values of a page's sign-in or account form: user name, password and its confirmation,
 * first and last name, plus flags and texts that drive the view. The five text properties turn
 * null into an empty string. Each of them raises PropertyChanged and then its own typed event on
 * every set, even when the value is unchanged. The flag and welcome text properties go through
 * SetProperty from ViewModelBase.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using Velvarel.Core;
    using Velvarel.Node.Application;

    /// <summary>
    /// The user name and password fields (and, for a new account, name and password confirmation) of a page.
    /// </summary>
    public class CredentialsCollectionViewModel : ViewModelBase, IPasswordViewModel, IPasswordConfirmationViewModel
    {
        /// <summary>
        /// The text fields start empty rather than null, matching what their setters store for
        /// null.
        /// </summary>
        private string userName = string.Empty;
        private string password = string.Empty;
        private string passwordConfirmation = string.Empty;
        private string firstName = string.Empty;
        private string lastName = string.Empty;
        private bool isActivated;
        private bool requiresActivation;
        /// <summary>
        /// The user name field starts enabled and the form starts applicable; every other flag
        /// starts false.
        /// </summary>
        private bool isUserNameEnabled = true;
        private bool isUserNameValid;
        private bool showPassword;
        private bool isForgotPasswordLinkVisible;
        private bool isApplicable = true;
        /// <summary>
        /// Unlike the other texts, welcomeInstructions starts null and its setter does not turn
        /// null into an empty string.
        /// </summary>
        private string welcomeInstructions;

        public CredentialsCollectionViewModel()
        {
        }

        /// <summary>
        /// CloudAddress is only set here; the parameterless constructor leaves it null.
        /// </summary>
        public CredentialsCollectionViewModel(Uri cloudAddress)
        {
            CloudAddress = cloudAddress;
        }

        /// <summary>
        /// The typed change events let a listener react to one field without filtering
        /// PropertyChanged by name; each fires after PropertyChanged.
        /// </summary>
        public event EventHandler UserNameChanged;

        public event EventHandler PasswordChanged;

        public event EventHandler PasswordConfirmationChanged;

        public event EventHandler FirstNameChanged;

        public event EventHandler LastNameChanged;

        public Uri CloudAddress { get; private set; }

        public string DescriptionText { get; set; }

        public string UserLabelText { get; set; }

        public OverlayId UserId { get; set; }

        public int MinimumPasswordLength { get; set; }

        public bool ShouldFocus { get; set; }

        public string UserName
        {
            get { return userName; }
            // Null becomes an empty string, so a view that clears the box reads back an empty
            // string, not null.
            set { userName = value ?? string.Empty; OnChanged("UserName", UserNameChanged); }
        }

        public string Password
        {
            get { return password; }
            set { password = value ?? string.Empty; OnChanged("Password", PasswordChanged); }
        }

        public string PasswordConfirmation
        {
            get { return passwordConfirmation; }
            set { passwordConfirmation = value ?? string.Empty; OnChanged("PasswordConfirmation", PasswordConfirmationChanged); }
        }

        public string FirstName
        {
            get { return firstName; }
            set { firstName = value ?? string.Empty; OnChanged("FirstName", FirstNameChanged); }
        }

        public string LastName
        {
            get { return lastName; }
            set { lastName = value ?? string.Empty; OnChanged("LastName", LastNameChanged); }
        }

        public bool IsActivated
        {
            get { return isActivated; }
            set { SetProperty(ref isActivated, value, "IsActivated"); }
        }

        public bool RequiresActivation
        {
            get { return requiresActivation; }
            set { SetProperty(ref requiresActivation, value, "RequiresActivation"); }
        }

        public bool IsUserNameEnabled
        {
            get { return isUserNameEnabled; }
            set { SetProperty(ref isUserNameEnabled, value, "IsUserNameEnabled"); }
        }

        public bool IsUserNameValid
        {
            get { return isUserNameValid; }
            set { SetProperty(ref isUserNameValid, value, "IsUserNameValid"); }
        }

        public bool ShowPassword
        {
            get { return showPassword; }
            set { SetProperty(ref showPassword, value, "ShowPassword"); }
        }

        public bool IsForgotPasswordLinkVisible
        {
            get { return isForgotPasswordLinkVisible; }
            set { SetProperty(ref isForgotPasswordLinkVisible, value, "IsForgotPasswordLinkVisible"); }
        }

        public bool IsApplicable
        {
            get { return isApplicable; }
            set { SetProperty(ref isApplicable, value, "IsApplicable"); }
        }

        public string WelcomeInstructions
        {
            get { return welcomeInstructions; }
            set { SetProperty(ref welcomeInstructions, value, "WelcomeInstructions"); }
        }

        /// <summary>
        /// Raises PropertyChanged for the name first, then the typed event with this view model as
        /// sender; an event with no subscribers is skipped.
        /// </summary>
        private void OnChanged(string propertyName, EventHandler changed)
        {
            OnPropertyChanged(propertyName);
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }
    }
}
