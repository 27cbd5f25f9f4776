/*
 * Hosts a copy of the built web app on a local AspNetServer whose control URL points at a
 * FakeCloud, then drives it over plain HTTP with Browser objects that each keep their own cookies.
 * WebUiHost owns the temporary directory, the fake cloud and the server, and it changes the
 * process-wide current directory; it puts that directory back and deletes the copy on Dispose.
 * Answer serves the fake cloud's requests from a user dictionary that AddUser also writes, so both
 * lock it. The tests sign in through the login form and the EULA page, then check redirect
 * Locations, status codes and page text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Json;
using Velvarel.Core.Web;
using Xunit;

namespace Velvarel.Tests
{
    /// <summary>The built web app (out/web) hosted as raltazo hosts it, signing in to a small fake cloud control.</summary>
    public sealed class WebUiHost : IDisposable
    {
        private readonly FakeCloud cloud;
        /// <summary>
        /// Shared between the test thread (AddUser) and the fake cloud's request handling (Answer);
        /// every access locks this dictionary.
        /// </summary>
        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly AspNetServer server;
        /// <summary>
        /// A fresh GUID-named folder per host, removed recursively in Dispose.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Captured by the field initializer, before the constructor changes the current directory,
        /// so Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public WebUiHost()
        {
            JsonSerializer json = JsonUtil.Create();
            json.Converters.Add(new OverlayIdConverter()); // as CloudControlClient adds it
            // Answer is the handler that turns each fake cloud call into a reply object.
            cloud = new FakeCloud(json, 401, Answer);
            string cloudUrl = cloud.Url;

            // a copy of out/web whose ControlUrl is the fake; node.config and oobe.txt go to the current directory
            string built = Path.Combine(Path.GetDirectoryName(typeof(WebUiHost).Assembly.Location), "..", "..", "out", "web");
            string web = Path.Combine(directory, "web");
            CopyTree(built, web);
            string config = Path.Combine(web, "Web.config");
            // Swaps the literal default control URL for the fake's; if Web.config lacks that exact
            // text, the copy keeps its original URL.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8090/", cloudUrl));
            Environment.CurrentDirectory = directory;

            Url = string.Format("http://127.0.0.1:{0}/", FakeCloud.FreePort());
            server = new AspNetServer(Url, "/", web);
            server.Start();
        }

        public string Url { get; private set; }

        /// <summary>An account that has registered and activated.</summary>
        public void AddUser(string email, string password)
        {
            // Overwrites any existing entry with a new random Id, so adding the same email again
            // replaces that account.
            lock (users)
                users[email] = new User { Id = OverlayId.Random(), Email = email, Password = password, Activated = true };
        }

        public void Dispose()
        {
            // The web server is shut down before the cloud it calls.
            server.Stop();
            server.Close();
            cloud.Dispose();
            // The current directory is restored first, so the tree being deleted is no longer the
            // process's working directory.
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Recursive copy; File.Copy does not overwrite, which is fine here because the target
        /// folder is new.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string sub in Directory.GetDirectories(from))
                CopyTree(sub, Path.Combine(to, Path.GetFileName(sub)));
        }

        // The calls sign in, registration and the welcome-back check make.
        private object Answer(HttpListenerContext context, string[] path, string call)
        {
            object answer = null;
            lock (users)
            {
                User user;
                if (call == "POST Session")
                {
                    var session = cloud.Read<Session>(context);
                    // A null email becomes empty because Dictionary throws on a null key. The
                    // posted session is echoed back only for an activated account whose password
                    // matches.
                    if (users.TryGetValue(session.Email ?? string.Empty, out user) && user.Activated && user.Password == session.Password)
                        answer = session;
                }
                else if (call == "POST Organization")
                {
                    var organization = cloud.Read<Organization>(context);
                    // An unknown email is registered without a password and not activated; the
                    // reply always names that user with a manager organization.
                    if (!users.TryGetValue(organization.User.Email, out user))
                        users[organization.User.Email] = user = new User { Id = OverlayId.Random(), Email = organization.User.Email };
                    answer = new Organization { Type = OrganizationType.manager, User = user };
                }
                else if (call == "POST User" && path.Length == 3 && path[2] == "Activate" && users.TryGetValue(path[1], out user))
                {
                    // The activation body supplies the password, which is stored before the
                    // account is marked activated.
                    var request = cloud.Read<User>(context);
                    user.Password = request.Password;
                    user.Activated = true;
                    answer = user;
                }
                else if (call == "GET User" && users.TryGetValue(path[1], out user))
                {
                    // A fresh User copies only Id, Email and Activated, so the stored password is
                    // never sent back.
                    answer = new User { Id = user.Id, Email = user.Email, Activated = user.Activated, ManagerOrganization = new Organization { Type = OrganizationType.manager } };
                }
                else if (call == "GET Node" && path[1] == "ThrottleConstants")
                {
                    // Fixed values; 1L << 30 is 1073741824.
                    answer = new ThrottleConstants { BpsPerContributionByte = 1e-6, MinimumBitRate = 256000, MinimumPledge = 1L << 30 };
                }
            }

            return answer;
        }
    }

    /// <summary>One browser: its own session cookie, redirects not followed.</summary>
    public sealed class Browser
    {
        /// <summary>
        /// One container per Browser, so separate Browser objects never share a session.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly string url;

        public Browser(string url)
        {
            this.url = url;
        }

        public int Status { get; private set; }

        public string Location { get; private set; }

        public string Get(string path)
        {
            return Send(path, null);
        }

        public string Post(string path, string form)
        {
            return Send(path, form);
        }

        private string Send(string path, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(url + path.TrimStart('/'));
            request.CookieContainer = cookies;
            // Redirects are not followed, so tests read the target from Location instead of
            // landing on the next page.
            request.AllowAutoRedirect = false;
            // Timeout is in milliseconds: two minutes.
            request.Timeout = 120000;
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(form);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Error statuses such as 404 or 500 arrive as a WebException; its Response still
                // carries the status, headers and body.
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Status and Location are overwritten on each request and describe only the last
                // one.
                Status = (int)response.StatusCode;
                Location = response.Headers["Location"];
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, which matters because WebUiHost
    /// changes the current directory.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class WebUiTests : IClassFixture<WebUiHost>
    {
        private readonly WebUiHost host;

        public WebUiTests(WebUiHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Seeds an activated account, signs in through the form and asserts the reply mentions the
        /// EULA step. The browser is left signed in but has not accepted the EULA yet.
        /// </summary>
        private Browser SignedIn(string email)
        {
            host.AddUser(email, "secret12");
            var browser = new Browser(host.Url);
            browser.Get("/Home/Login");
            Assert.Contains("/Home/Eula", browser.Post("/Home/LoginPost", "Email=" + Uri.EscapeDataString(email) + "&Password=secret12"));
            return browser;
        }

        [Fact]
        public void SignInWithAWrongOrEmptyPasswordFails()
        {
            host.AddUser("wrong@example.com", "secret12");
            var browser = new Browser(host.Url);

            string login = browser.Get("/");
            Assert.Equal("/Home/Login", browser.Location);
            login = browser.Get("/Home/Login");
            Assert.Contains("id=\"Email\"", login);
            // Only checks the markup; the posts below send bad and empty passwords straight to the
            // server.
            Assert.Contains("class=\"required\"", login); // the page's validation refuses an empty field
            Assert.Contains("Sign in failed", browser.Post("/Home/LoginPost", "Email=wrong%40example.com&Password=nope"));
            Assert.Contains("Sign in failed", browser.Post("/Home/LoginPost", "Email=wrong%40example.com&Password="));
            // An empty email is treated as an account that is not activated.
            Assert.Contains("\"isAccountActivated\":false", browser.Post("/Home/LoginCheck", "Email="));
        }

        [Fact]
        public void ANewAccountRegistersActivatesAndSignsIn()
        {
            var browser = new Browser(host.Url);

            Assert.Contains("\"isAccountActivated\":false", browser.Post("/Home/LoginCheck", "Email=new%40example.com"));
            string form = browser.Get("/Home/LoginRegistration");
            Assert.Contains("id=\"FirstName\"", form);
            Assert.Contains("id=\"ConfirmPassword\"", form);
            // A successful registration answers with JSON naming the EULA as the next page rather
            // than with an HTTP redirect.
            Assert.Contains("\"redirect\":\"/Home/Eula\"",
                browser.Post("/Home/LoginRegister", "Email=new%40example.com&FirstName=Ann&LastName=Lee&Password=secret12&ConfirmPassword=secret12"));
        }

        [Fact]
        public void AnActivatedAccountGetsTheWelcomeBackForm()
        {
            host.AddUser("back@example.com", "secret12");
            var browser = new Browser(host.Url);

            Assert.Contains("\"isAccountActivated\":true", browser.Post("/Home/LoginCheck", "Email=back%40example.com"));
            string form = browser.Get("/Home/LoginWelcomeBack");
            Assert.Contains("id=\"Password\"", form);
            Assert.DoesNotContain("id=\"FirstName\"", form);
        }

        [Fact]
        public void DecliningTheEulaKeepsYouOutAcceptingLetsYouOn()
        {
            Browser browser = SignedIn("eula@example.com");
            browser.Get("/");
            // Signed in but the EULA is not yet accepted, so the home page redirects to the EULA.
            Assert.Equal("/Home/Eula", browser.Location);
            Assert.Contains("name=\"accept\"", browser.Get("/Home/Eula"));

            // An empty form is a decline; the next request is sent back to the login page, so the
            // session has ended.
            browser.Post("/Home/EulaPost", string.Empty);
            browser.Get("/");
            Assert.Equal("/Home/Login", browser.Location);

            // AddUser replaces the account, and a new Browser starts with no cookies.
            browser = SignedIn("eula@example.com");
            browser.Post("/Home/EulaPost", "accept=Accept");
            string home = browser.Get("/");
            Assert.Equal(200, browser.Status);
            Assert.Contains("/Home/Logout", home);
        }

        [Fact]
        public void TheDashboardMetricsReadNothingWhenTheServicesAreStopped()
        {
            Browser browser = SignedIn("metrics@example.com");
            browser.Post("/Home/EulaPost", "accept=Accept");

            string metrics = browser.Get("/Home/GetMetrics");
            Assert.Equal(200, browser.Status);
            // Matched with the exact spacing of the JSON the metrics page produces.
            Assert.Contains("\"totalAmountOfStorageContributed\": 0", metrics);
            Assert.Contains("\"serviceUptime\": \"Just Now\"", metrics);
        }

        [Fact]
        public void LogoutSignsYouOut()
        {
            Browser browser = SignedIn("logout@example.com");
            browser.Post("/Home/EulaPost", "accept=Accept");

            browser.Get("/Home/Logout");
            // Logout redirects to the root, which then redirects to the login page because the
            // session is gone.
            Assert.Equal("/", browser.Location);
            browser.Get("/");
            Assert.Equal("/Home/Login", browser.Location);
        }

        [Fact]
        public void AnUnknownUrlShowsTheErrorPage()
        {
            // A fresh browser that is not signed in still receives the error page for an unknown
            // route.
            Assert.Contains("Page not found", new Browser(host.Url).Get("/No/Such/Page"));
        }
    }
}
