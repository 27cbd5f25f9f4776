/*
 * Binds the optional userName and password attributes of a configuration element; the settings
 * count as valid once a user name is present.
 */
using System.Configuration;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// The user name and password that open a network share.
    /// </summary>
    public class CredentialsSettings : ConfigurationElement
    {
        [ConfigurationProperty("userName", IsRequired = false)]
        public string UserName
        {
            get { return (string)this["userName"]; }
            set { this["userName"] = value; }
        }

        [ConfigurationProperty("password", IsRequired = false)]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        public bool IsValid
        {
            // The password is not checked, so a user name with an empty password is valid.
            get { return !string.IsNullOrEmpty(UserName); }
        }
    }
}
