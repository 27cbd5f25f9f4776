/*
 * Handles the dashboard home page, the login flow (activation check, registration and activation,
 * sign-in), logout, EULA acceptance and a metrics JSON feed. Login state lives in base-class
 * properties such as Account, IsLoggedIn and ErrorMessage. LoginPost sets that state and loads the
 * node. During OOBE it also marks the session as needing EULA acceptance and directs the client to
 * the EULA page. EulaPost then either clears that flag or logs the user out. LoginRegister hands
 * off to LoginPost once activation succeeds.
 */
using System;
using System.Security.Authentication;
using System.Web;
using System.Web.Mvc;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Node.Api;
using Velvarel.Node.Web.Models;
using Velvarel.Node.Web.Resources;
using Velvarel.Core.Json;
using log4net;
using Velvarel.Core.Rest;

namespace Velvarel.Node.Web.Controllers
{
    [HandleError]
    public class HomeController : VelvarelBaseController
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HomeController));

        public ActionResult Index(string message)
        {
            var viewData = new HomeViewModel
            {
                DatasetSizeFreeQuota = DatasetSizeFreeQuota,
                ThrottleConstants = ThrottleConstants,
                DatasetTotalSize = DatasetTotalSize,
                RateOfChange = RateOfChange
            };

            viewData.LoadFromNode(Node, CompletedStep, IsOobe());
            // TempData is read once. When the previous request set no flag, the value defaults to
            // false.
            ViewData["SuccessfullyConfigured"] = TempData["SuccessfullyConfigured"] ?? false;
            ViewData.Model = viewData;

            return View();
        }

        public ActionResult Login()
        {
            ViewData["CloudAddress"] = CloudAddress;
            // The failed flag is true only when the "failed" parameter is exactly "true". Any
            // other value, or no value, gives false.
            ViewData["failed"] = (!string.IsNullOrEmpty(Request.Params["failed"]) && Request["failed"] == "true") ? true : false;
            ViewData["ErrorMessage"] = ErrorMessage;

            var loginData = new LoginDataModel();

            OverlayId userId = Api.Account.GetUserId();
            string userEmail = null;
            // A default OverlayId means no saved user id. When only a username is known, the id
            // returned by the activation check is saved, so later calls take the first branch. If
            // neither is present, the login data keeps a null email.
            if (userId != new OverlayId()) // UserId saved in App config. Query Cloud for account activated status.
            {
                var account = Api.Account.CheckIfActivated(CloudAddress, userId);
                loginData.Email = account.Email;
                loginData.AccountActivated = account.Activated;
            }
            else if (!string.IsNullOrEmpty(userEmail = Api.Account.GetUsername())) // UserId not saved in App Config. Query Control.
            {
                var account = Api.Account.CheckIfActivated(CloudAddress, userEmail);
                loginData.Email = account.Email;
                loginData.AccountActivated = account.Activated;
                Api.Account.SetUserId(account.Id);
            }

            loginData.ShowMinimalHeader = true;
            return View(loginData);
        }

        public ActionResult LoginRegistration()
        {
            var loginData = new LoginDataModel();
            loginData.ShowMinimalHeader = true;

            return View("RegistrationForm", loginData);
        }

        public ActionResult LoginWelcomeBack()
        {
            var loginData = new LoginDataModel();
            loginData.ShowMinimalHeader = true;

            return View("WelcomeBackForm", loginData);
        }

        public ActionResult LoginPost(LoginDataModel loginData)
        {
            // Login returns null for rejected credentials. That case leads to the SignInFailed
            // message.
            Account = Api.Account.Login(CloudAddress, loginData.Email, loginData.Password);
            if (Account != null)
            {
                IsRestrictedAccount = Account.IsRestrictedAccount;
                IsLoggedIn = true;
                Session["AccountData"] = Account.GetAccountData();

                try
                {
                    // LoadNode has to run before the node settings are written. An
                    // AuthenticationException anywhere in this block is stored as ErrorMessage and
                    // falls through to the error JSON.
                    LoadNode();
                    Node.NodeSettings.UserNameCache = Account.UserName;
                    Node.NodeSettings.UserIdCache = Account.UserId.ToString();

                    DatasetSizeFreeQuota = Account.DatasetSizeFreeQuota;
                    // if the custom dataset size is not set to a 5 GB boundary, enable the custom slider ticks by default
                    if (DatasetSizeFreeQuota != 0 && ((DatasetSizeFreeQuota / 1024 / 1024 / 1024) % 5) != 0)
                    {
                        PledgeTickInterval = 1;
                    }
                    // If the account supplies no throttle constants, the previously held constants
                    // stay in place.
                    if (Account.ThrottleConstants != null)
                    {
                        ThrottleConstants = Account.ThrottleConstants;
                    }

                    if (IsOobe())
                    {
                        Session["NeedsToAcceptEula"] = true;
                        // The client receives a redirect target plus the current response status
                        // code, not an HTTP redirect.
                        return Json(new { redirect = "/Home/Eula", status = Response.StatusCode });
                    }

                    return Json(new { redirect = "/", status = Response.StatusCode });
                }
                catch (AuthenticationException ex)
                {
                    ErrorMessage = ex.Message;
                }
            }
            else
            {
                ErrorMessage = _.SignInFailed;
            }

            // Reached when the account was null or an AuthenticationException was caught.
            return Json(new { error = ErrorMessage, status = Response.StatusCode });
        }

        public ActionResult LoginCheck(LoginDataModel loginData)
        {
            try
            {
                bool canLogin = false;
                // An empty email returns isAccountActivated false without contacting the cloud.
                if (!string.IsNullOrEmpty(loginData.Email))
                {
                    canLogin = Api.Account.CheckIfActivatedOrPrepForActivation(CloudAddress, loginData.Email);
                }

                return Json(new { isAccountActivated = canLogin, status = Response.StatusCode });
            }
            catch (ArgumentException exception)
            {
                //invalid cloud
                if (exception.ParamName == "email")
                {
                    // Only an ArgumentException about the email parameter becomes an HTTP 400. Any
                    // other ArgumentException is rethrown and escapes this action, because the
                    // general catch below does not handle exceptions thrown from a sibling catch.
                    throw new HttpException(400, _.ExceptionMessage_NullOrganization);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("An Exception has occured. Error: {0}.", ex);
                // Every other exception is logged and returned to the client as an error message
                // in JSON.
                return Json(new { error = ex.Message, status = Response.StatusCode });
            }
        }

        public ActionResult LoginRegister(LoginDataModel loginData)
        {
            bool canActivate = false;
            string message = null;
            string firstName = string.Empty;

            try
            {
                // Only non-empty fields are copied onto the new user. With an empty email,
                // TryActivate is never called and canActivate stays false.
                if (!string.IsNullOrEmpty(loginData.Email))
                {
                    var newUser = new User { Email = loginData.Email };

                    if (!string.IsNullOrEmpty(loginData.FirstName))
                    {
                        newUser.FirstName = loginData.FirstName;
                        firstName = loginData.FirstName;
                    }

                    if (!string.IsNullOrEmpty(loginData.LastName))
                    {
                        newUser.LastName = loginData.LastName;
                    }

                    if (!string.IsNullOrEmpty(loginData.Password))
                    {
                        newUser.Password = loginData.Password;
                    }

                    if (!string.IsNullOrEmpty(loginData.ConfirmPassword))
                    {
                        newUser.ConfirmPassword = loginData.ConfirmPassword;
                    }

                    canActivate = Api.Account.TryActivate(CloudAddress, newUser, out message);
                }

                if (canActivate)
                {
                    // After a successful activation, the same form data is reused to sign the user
                    // in.
                    return LoginPost(loginData);
                }
                
                // This specific service message is replaced by a localized text. Other failure
                // messages are not sent to the client; the result just reports success false.
                if (message == "invalid_activation_code")
                {
                    return Json(new { error = _.Login_UIMessage_ActivationCodeInvalid, status = Response.StatusCode });
                }
                
                return Json(new { success = canActivate, firstname = firstName, status = Response.StatusCode });
            }
            catch (Exception ex)
            {
                message = ex.Message;
                log.ErrorFormat("An Exception has occured. Error: {0}.", ex);
                // Exception messages containing this phrase are replaced by a localized text. All
                // other exception messages reach the client unchanged.
                if (message.Contains("Activate user failed"))
                {
                    message = _.Login_UIMessage_FailedActivation;
                }

                return Json(new { error = message, status = Response.StatusCode });
            }
        }

        public ActionResult Logout()
        {
            // Clears the login flag and the cached device configuration. Account is left as it is.
            IsLoggedIn = false;
            Session["DeviceConfigModel"] = null;
            return Redirect("/");
        }

        public ActionResult Eula()
        {
            MasterViewModel viewData = new MasterViewModel();
            viewData.ShowMinimalHeader = true;
            return View(viewData);
        }

        public ActionResult EulaPost()
        {
            // A missing "accept" parameter counts as declining: the user is logged out. Any
            // non-empty value clears the EULA requirement.
            if (string.IsNullOrEmpty(Request.Params["accept"]))
            {
                IsLoggedIn = false;
            }
            else
            {
                Session["NeedsToAcceptEula"] = false;
            }
            return Redirect("/");
        }

        [NoCache]
        public ActionResult GetMetrics()
        {
            var viewData = new HomeViewModel
            {
                DatasetSizeFreeQuota = DatasetSizeFreeQuota,
                ThrottleConstants = ThrottleConstants,
                DatasetTotalSize = DatasetTotalSize,
                RateOfChange = RateOfChange
            };

            viewData.LoadFromNode(Node, CompletedStep, IsOobe());
            // Serialized through JsonUtil with the controller's JsonSerializer rather than through
            // Json().
            return Content(JsonUtil.Serialize(JsonSerializer, viewData, true), "application/json");
        }
    }
}
