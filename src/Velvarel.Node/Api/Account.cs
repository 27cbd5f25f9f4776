/*
 * Wraps a user who is logged in to the control service. The public constructor and Login both
 * build an authenticated CloudControlClient through GetCloudControlClient, fetch the User, and
 * finish in Initialize, which stores the user's manager organization and tries to load throttle
 * constants. Static helpers cover the steps before any login exists: checking activation by id or
 * email, activating a user and then creating its manager organization, and reading the cloud
 * address, user name and cached user id from node configuration. Every Begin/End pair is called
 * back to back, so each remote call blocks. Non-fatal errors are mostly logged and turned into
 * null or false, and fatal ones are rethrown.
 */
namespace Velvarel.Node.Api
{
    using System;

    using Velvarel.Control.Client;
    using Velvarel.Control.Client.Model;

    using log4net;

    public class Account
    {
        /// <summary>
        /// TryActivate puts this value in its out message when the failure text mentions an
        /// activation code, so callers can compare against this constant instead of reading
        /// exception text.
        /// </summary>
        public const string InvalidActivationTokenMessage = "invalid_activation_code";

        #region Class Variables

        private static readonly ILog Log = LogManager.GetLogger(typeof(Account));

        /// <summary>
        /// Kept so GetAccountData can return the credentials. It comes from AccountData or, through
        /// Login, from the User that the login password was copied into.
        /// </summary>
        private readonly string password;

        #endregion

        #region Constructors

        /// <summary>
        /// Logs in with the given credentials, then fetches the user by name and throws when the
        /// service returns none.
        /// </summary>
        public Account(Uri cloudAddress, AccountData accountData)
        {
            UserName = accountData.Username;
            password = accountData.Password;

            // CloudClient must be set before the user lookup and Initialize, because both go
            // through it. A failed login throws out of the constructor.
            CloudClient = GetCloudControlClient(cloudAddress, UserName, password);

            User user = CloudClient.EndRetrieveUser(CloudClient.BeginRetrieveUser(UserName, null, null));
            if (user == null)
            {
                throw new Exception("Unable to retrieve user.");
            }

            UserId = user.Id;

            Initialize(user);
        }

        /// <summary>
        /// Login has already authenticated the client and copied the password into the user, so the
        /// only remote call here is the throttle request in Initialize. The user name is taken from
        /// the user's Email, not from the name typed at login.
        /// </summary>
        private Account(User user, CloudControlClient cloudClient)
        {
            if (cloudClient == null)
            {
                throw new ArgumentException("The CloudControlClient cannot be null.", "cloudClient");
            }

            UserName = user.Email;
            UserId = user.Id;
            password = user.Password;
            CloudClient = cloudClient;

            Initialize(user);
        }

        #endregion

        #region Properties

        public Core.OverlayId UserId { get; private set; }

        public string UserName { get; private set; }

        public CloudControlClient CloudClient { get; private set; }

        /// <summary>
        /// A missing manager organization counts as restricted. The same applies when the
        /// organization's Restricted flag is set.
        /// </summary>
        public bool IsRestrictedAccount
        {
            get { return ManagerOrganization == null || ManagerOrganization.Restricted; }
        }

        public long DatasetSizeFreeQuota
        {
            get
            {
                // Free quota = base free storage + credits received × storage per credit, computed
                // as ulong and cast to long. For example, a base of 100 with 3 credits at 20 each
                // gives 160. ManagerOrganization must be set before this is read.
                ulong freeQuota = ManagerOrganization.MaxFreeStorageWhenContributing + (ulong) ManagerOrganization.StorageCreditsReceived * ManagerOrganization.StoragePerCreditWhenContributing;

                return (long) freeQuota;
            }
        }

        public ThrottleConstants ThrottleConstants { get; private set; }

        #endregion
      
        /// <summary>
        /// Copied from the user in Initialize. It may be null, which IsRestrictedAccount treats as
        /// restricted.
        /// </summary>
        private Organization ManagerOrganization { get; set; }

        #region Public methods

        /// <summary>
        /// Asks the service to create a manager organization for the email. The result is true only
        /// when the returned organization carries a user already marked activated. Errors from that
        /// call are not caught here and reach the caller.
        /// </summary>
        public static bool CheckIfActivatedOrPrepForActivation(Uri cloudAddress, string email)
        {
            Organization organization = CreateAndRetrieveOrganization(cloudAddress, email);

            return organization != null && organization.User != null && organization.User.Activated;
        }

        /// <summary>
        /// Uses a client with null credentials, so no login round trip happens. The result is
        /// whatever the service returns, or null after a logged non-fatal error, so callers cannot
        /// tell "not found" from "failed".
        /// </summary>
        public static User CheckIfActivated(Uri cloudAddress, Core.OverlayId userId)
        {
            User user = null;

            try
            {
                CloudControlClient cloudControlClient = GetCloudControlClient(cloudAddress, null, null);
                user =
                    cloudControlClient.EndRetrieveUser(
                        cloudControlClient.BeginRetrieveUser(userId, null, null));
            }
            catch (Exception e)
            {
                if (Core.ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                Log.ErrorFormat("Failed to determine whether or not the account for userId: {0} is activated. {1}", userId, e);
            }

            return user;
        }

        /// <summary>
        /// Same contract as the id overload, but uses the unauthenticated retrieve-by-email call.
        /// </summary>
        public static User CheckIfActivated(Uri cloudAddress, string email)
        {
            User user = null;

            try
            {
                var client = GetCloudControlClient(cloudAddress, null, null);
                user = client.EndRetrieveUserUnauthenticated(client.BeginRetrieveUserUnauthenticated(email, null, null));
            }
            catch (Exception e)
            {
                if (Core.ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                Log.ErrorFormat("Failed to determine whether or not the account for email: {0} is activated. {1}", email, e);
            }

            return user;
        }

        /// <summary>
        /// Returns null both when the service yields no user and on any non-fatal failure,
        /// including rejected credentials thrown by GetCloudControlClient.
        /// </summary>
        public static Account Login(Uri cloudAddress, string userName, string password)
        {
            try
            {
                CloudControlClient cloudControlClient = GetCloudControlClient(cloudAddress, userName, password);

                User user = cloudControlClient.EndRetrieveUser(cloudControlClient.BeginRetrieveUser(userName, null, null));
                if (user != null)
                {
                    // The password is copied into the user so the private constructor can store it
                    // for GetAccountData.
                    user.Password = password;

                    return new Account(user, cloudControlClient);
                }
            }
            catch (Exception e)
            {
                if (Core.ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                Log.ErrorFormat("Failed to login to control. {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Tries to activate the given user.
        /// </summary>
        /// <param name="cloudAddress">Cloud Address</param>
        /// <param name="user">The current User</param>
        /// <param name="message">The message from the call to the cloud</param>
        /// <returns>true, if the user was activated successfully. Otherwise, returns false.</returns>
        public static bool TryActivate(Uri cloudAddress, User user, out string message)
        {
            message = null;
            Organization organization;

            Organization newOrg = new Organization { Type = OrganizationType.manager, User = user };

            try
            {
                CloudControlClient client = GetCloudControlClient(cloudAddress, null, null);

                // Activation runs first. If it throws, no organization is created and the method
                // returns false.
                client.EndActivateUser(client.BeginActivateUser(user, null, null));

                organization = client.EndCreateOrganization(client.BeginCreateOrganization(newOrg, null, null));
            }
            catch (Exception ex)
            {
                if (Core.ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                Log.ErrorFormat("Failed to activate User for the userName: {0}. {1}", user.Email, ex);

                // Only failures whose message mentions an activation code set the out message; any
                // other failure leaves it null.
                if (ex.Message.Contains("activation code"))
                {
                    message = InvalidActivationTokenMessage;
                }

                return false;
            }

            // Success is judged by the Activated flag on the user returned with the new
            // organization, not by the activation call alone.
            if (organization != null && organization.User != null)
            {
                return organization.User.Activated;
            }

            return false;
        }

        public static Uri GetCloudAddress()
        {
            // Resolution order is the saved node settings first, then a host built from the
            // DEPLOYMENT environment variable, then the ControlUrl app setting.
            NodeSettings settings = NodeSettings.LoadSettings(NodeSettings.LoadConfiguration());

            if (settings == null)
            {
                string machine = Environment.GetEnvironmentVariable("DEPLOYMENT");

                if (machine == null)
                {
                    bool enforceSsl;

                    // A missing or unparsable EnforceSsl value defaults to true, so a bare host
                    // gets https.
                    if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnforceSsl"], out enforceSsl))
                    {
                        enforceSsl = true;
                    }

                    string server = System.Configuration.ConfigurationManager.AppSettings["ControlUrl"];

                    if (!server.StartsWith("http://") && !server.StartsWith("https://"))
                    {
                        server = string.Format(enforceSsl ? "https://{0}" : "http://{0}", server);
                    }

                    return new Uri(server, UriKind.Absolute);
                }

                return new Uri(string.Format("https://{0}.control.example", machine), UriKind.Absolute);
            }

            // Converting the stored address through its string makes the result absolute, or
            // throws when the stored value is relative.
            return new Uri(settings.ServerAddress.ToString(), UriKind.Absolute);
        }

        /// <summary>
        /// Returns an empty string when there are no node settings; otherwise it returns the cached
        /// name, which may itself be null.
        /// </summary>
        public static string GetUsername()
        {
            string username = string.Empty;

            NodeSettings settings = NodeSettings.LoadSettings(NodeSettings.LoadConfiguration());

            if (settings != null)
            {
                username = settings.UserNameCache;
            }

            return username;
        }

        /// <summary>
        /// Without settings this returns a default-constructed OverlayId. With settings it returns
        /// whatever TryParse assigns to the out value, even when parsing fails.
        /// </summary>
        public static Core.OverlayId GetUserId()
        {
            Core.OverlayId userId = new Core.OverlayId();

            NodeSettings settings = NodeSettings.LoadSettings(NodeSettings.LoadConfiguration());

            if (settings != null)
            {
                Core.OverlayId.TryParse(settings.UserIdCache, out userId);
            }

            return userId;
        }

        /// <summary>
        /// The settings are loaded from the same configuration object that is saved, so the changed
        /// section is written out. Nothing is saved when no node settings exist.
        /// </summary>
        public static void SetUserId(Core.OverlayId userId)
        {
            var configuration = NodeSettings.LoadConfiguration();
            var nodeSettings = NodeSettings.LoadSettings(configuration);

            if (nodeSettings != null)
            {
                nodeSettings.UserIdCache = userId.ToString();
                configuration.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        public static string GetConfigPath()
        {
            var configuration = NodeSettings.LoadConfiguration();
           
            return configuration.FilePath;
        }

        /// <summary>
        /// Relative URIs are rejected before any client is built. Login runs only when both user
        /// name and password are non-empty, so null credentials yield the unauthenticated client
        /// the static helpers use. Any failure is logged and rethrown, so callers get either a
        /// client or an exception.
        /// </summary>
        public static CloudControlClient GetCloudControlClient(Uri cloudAddress, string userName, string password)
        {
            if (!cloudAddress.IsAbsoluteUri)
            {
                Log.ErrorFormat("Bad cloud URL passed in: {0}", cloudAddress);
                throw new ArgumentException("cloudControlUrl");
            }

            try
            {
                CloudControlClient client = new CloudControlClient(cloudAddress, userName, password);

                // no need to call login if the userName and password is null.
                if (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password))
                {
                    client.EndLogin(client.BeginLogin(null, null));
                }

                return client;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unable to create or login the cloud control client. {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the credentials this account was built with, in the form the public constructor
        /// accepts.
        /// </summary>
        public AccountData GetAccountData()
        {
            return new AccountData { Username = UserName, Password = password };
        }

        #endregion

        /// <summary>
        /// Requests a manager organization for a user known only by email and returns whatever the
        /// service sends back. Non-fatal errors are logged, and every error is rethrown.
        /// </summary>
        static Organization CreateAndRetrieveOrganization(Uri cloudAddress, string userName)
        {
            try
            {
                CloudControlClient client = GetCloudControlClient(cloudAddress, null, null);

                var newOrg = new Organization { Type = OrganizationType.manager, User = new User { Email = userName } };

                return client.EndCreateOrganization(client.BeginCreateOrganization(newOrg, null, null));
            }
            catch (Exception ex)
            {
                if (!Core.ExceptionUtil.IsFatal(ex))
                {
                    Log.ErrorFormat("Failed to retrieve Organization for the userName: {0}. {1}", userName, ex);
                }
                
                throw;
            }
        }

        #region Utility Methods

        /// <summary>
        /// Runs at the end of both constructors, after CloudClient is set.
        /// </summary>
        private void Initialize(User user)
        {
            ManagerOrganization = user.ManagerOrganization;

            // CC may not have a setting for the customer, so retrieving account should not fail because of this.
            try
            {
                // A failure here only leaves ThrottleConstants null; the account is still built.
                ThrottleConstants = CloudClient.EndRetrieveThrottleConstants(CloudClient.BeginRetrieveThrottleConstants(null, null));
            }
            catch(Exception ex)
            {
                Log.Debug("Unable to retrieve throttle constants: {0}", ex);
            }          
        }
        #endregion
    }
}
