/*
 * Plain string constants for the web pages: labels, dialog texts, navigation image paths and
 * validation messages. Entries holding {0} or {1} are composite format strings whose placeholders
 * the caller fills.
 */
namespace Velvarel.Node.Web.Resources
{
    /// <summary>
    /// Texts and image paths the site master and its scripts use.
    /// </summary>
    public static class Resources
    {
        public const string AllRightsReserved = "© {0} Velvarel. All rights reserved.";
        public const string CloudDashboard = "Cloud dashboard";
        public const string Customer = "Customer";
        public const string DeviceManager = "Device Manager";
        /// <summary>
        /// Image paths start with a slash, so they resolve from the site root whatever the depth of
        /// the page using them.
        /// </summary>
        public const string Image_DeviceManager = "/Content/images/device-manager.svg";
        /// <summary>
        /// All six navigation entries point to the same file; changing one constant changes only
        /// that entry, not the others.
        /// </summary>
        public const string Image_Nav_Bandwidth = "/Content/images/nav.svg";
        public const string Image_Nav_Contribution = "/Content/images/nav.svg";
        public const string Image_Nav_Environment = "/Content/images/nav.svg";
        public const string Image_Nav_Folders = "/Content/images/nav.svg";
        public const string Image_Nav_General = "/Content/images/nav.svg";
        public const string Image_Nav_Home = "/Content/images/nav.svg";
        public const string Logout = "Log out";
        public const string Ok = "OK";
        public const string UIElement_Browse = "Browse";
        public const string UIElement_Cancel = "Cancel";
        public const string UIElement_CreateFolder = "Create folder";
        public const string UIElement_Delete = "Delete";
        public const string UIElement_Device = "Device";
        public const string UIElement_Download = "Download";
        public const string UIElement_Edit = "Edit";
        public const string UIElement_Folder = "Folder";
        public const string UIElement_Select = "Select";
        public const string UIMessage_BandwidthPageMaxContributionErrorMessage = "The amount is more than this device can contribute.";
        public const string UIMessage_CloudFolderNameLengthWarning = "The cloud folder name is too long.";
        public const string UIMessage_DirectoryExists = "That folder exists.";
        public const string UIMessage_ErrorDialog = "Error";
        public const string UIMessage_GeneralErrorMessage = "Something went wrong. Please try again.";
        public const string UIMessage_NameOfDirectory = "Name of the new folder";
        public const string UIMessage_PleaseSelectFolder = "Please select a folder.";
        public const string UIMessage_SuccessDialog = "Success";
        public const string UIMessage_UnsavedChanges = "You have unsaved changes.";
        /// <summary>
        /// Validator messages are named after their rule, following the underscore. Max, MaxLength,
        /// Min and MinLength take one parameter; Range and RangeLength take two, the first and the
        /// second bound in that order.
        /// </summary>
        public const string ValidatorMessage_Accept = "Enter a value with a valid extension.";
        public const string ValidatorMessage_CreditCard = "Enter a valid credit card number.";
        public const string ValidatorMessage_Date = "Enter a valid date.";
        public const string ValidatorMessage_DateISO = "Enter a valid date (ISO).";
        public const string ValidatorMessage_Digits = "Enter only digits.";
        public const string ValidatorMessage_Email = "Enter a valid email address.";
        public const string ValidatorMessage_EqualTo = "Enter the same value again.";
        /// <summary>
        /// Because these are const, their values are copied into every assembly compiled against
        /// them, so changing a text also requires rebuilding those assemblies.
        /// </summary>
        public const string ValidatorMessage_Max = "Enter a value less than or equal to {0}.";
        public const string ValidatorMessage_MaxLength = "Enter no more than {0} characters.";
        public const string ValidatorMessage_Min = "Enter a value greater than or equal to {0}.";
        public const string ValidatorMessage_MinLength = "Enter at least {0} characters.";
        public const string ValidatorMessage_Number = "Enter a valid number.";
        public const string ValidatorMessage_Range = "Enter a value between {0} and {1}.";
        public const string ValidatorMessage_RangeLength = "Enter a value between {0} and {1} characters long.";
        public const string ValidatorMessage_Remote = "Please fix this field.";
        public const string ValidatorMessage_Required = "This field is required.";
        public const string ValidatorMessage_Url = "Enter a valid URL.";
    }
}
