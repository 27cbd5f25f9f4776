/*
 * Renders the sign-in view for a LoginDataModel inside the site master page. The head region
 * defines script globals, namely message texts and the cached email, before loading the login and
 * password-meter scripts. The main region shows welcome text, an error label when ViewData flags a
 * failed attempt, and the email field. It also holds a hidden details section that includes the
 * welcome-back partial only for an activated account. The static parts of the form come from two
 * slices of the string resource that FrameworkInitialize attaches.
 */
#pragma warning disable 1591

namespace ASP
{
    using System.Diagnostics;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using System.Web.Routing;
    using System.Web.Security.AntiXss;
    using System.Web.Profile;
    using System.Web.Caching;
    using System.Web.SessionState;
    using System.Web.Compilation;
    
    using System.Web.Optimization;
    using System.Web.UI.WebControls.Expressions;
    
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    using System.Diagnostics.CodeAnalysis;
    using System.Web;
    using System.ComponentModel.DataAnnotations;
    
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using Velvarel.Core;
    using Velvarel.Node.Configuration;
    using Velvarel.Node.Web;
    using Velvarel.Node.Web.Models;
    using Velvarel.Node.Web.Resources;
    using Velvarel.Node.Web.Utility;
    using System.Security.Principal;
    
    
    /// <summary>
    /// Strongly typed view: Model is a LoginDataModel. ViewData must carry a bool under "failed",
    /// and "ErrorMessage" is read only when that flag is true.
    /// </summary>
    [System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_home_login_aspx : System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.LoginDataModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        private static bool @__initialized;
        
        private static object @__stringResource;
        
        private static object @__fileDependencies;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_home_login_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Home/Login.aspx";
            // Only the first construction reads the resource and wraps the two dependency paths.
            // Later instances reuse the statics.
            if ((global::ASP.views_home_login_aspx.@__initialized == false)) {
                global::ASP.views_home_login_aspx.@__stringResource = this.ReadStringResource();
                string[] dependencies;
                dependencies = new string[2];
                dependencies[0] = "~/Views/Home/Login.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                global::ASP.views_home_login_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_home_login_aspx.@__initialized = true;
            }
        }
        
        /// <summary>
        /// Direct cast: a profile of another type makes this getter throw InvalidCastException.
        /// </summary>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        protected global::System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control2(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
        }
        
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    ");
            
            #line 3 "..\..\Views\Home\Login.aspx"
    // The title uses the same resource member as the home index view.
    @__w.Write(Velvarel.Node.Web.Resources._.PageTitle_Index);

            #line default
            #line hidden
            @__w.Write("\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control3(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control3));
        }
        
        private void @__Render__control3(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // The globals are written before the two script tags, so the included scripts find
            // them already defined when they load.
            @__w.Write("\r\n    <script type=\"text/javascript\">\r\n        var uiMessage_Processing = \'");
            
            #line 7 "..\..\Views\Home\Login.aspx"
                               // Each message text is placed between single quotes in the emitted
                               // script.
                               @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_Processing);
            
            #line default
            #line hidden
            @__w.Write("\';\r\n        var welcomeBackTemplate = \'");
            
            #line 8 "..\..\Views\Home\Login.aspx"
                               @__w.Write(Velvarel.Node.Web.Resources._.Login_WelcomeBackTemplate);
            
            #line default
            #line hidden
            @__w.Write("\';\r\n        var uiMessage_ErrorRegistering = \'");
            
            #line 9 "..\..\Views\Home\Login.aspx"
                                       @__w.Write(Velvarel.Node.Web.Resources._.Login_UIMessage_ErrorRegistering);
            
            #line default
            #line hidden
            @__w.Write("\';\r\n        var uiMessage_GeneralError = \'");
            
            #line 10 "..\..\Views\Home\Login.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Login_UIMessage_GeneralError);
            
            #line default
            #line hidden
            @__w.Write("\';\r\n        var userNameCache = ");
            
            #line 11 "..\..\Views\Home\Login.aspx"
                        // No quotes are written around the email here, so Html.SerializeToJS must
                        // return a complete JavaScript expression.
                        @__w.Write(Html.SerializeToJS(Model.Email));
            
            #line default
            #line hidden
            @__w.Write(";\r\n    </script>\r\n    <script type=\"text/javascript\" src=\"/Content/js/login.inc" +
                    "lude.js\"></script>\r\n    <script type=\"text/javascript\" src=\"/Content/js/passw" +
                    "ordmeter.include.js\"></script>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control4(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control4));
        }
        
        private void @__Render__control4(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    <div id=\"login_container\" class=\"loginContainer\">\r\n        <fieldset" +
                    " class=\"lightBlueFieldset\">\r\n            <p id=\"welcome\">\r\n                ");
            
            #line 18 "..\..\Views\Home\Login.aspx"
  @__w.Write(Velvarel.Node.Web.Resources._.Login_WelcomeToVelvarel);
            
            #line default
            #line hidden
            @__w.Write("\r\n            </p>\r\n            <p>\r\n                ");
            
            #line 20 "..\..\Views\Home\Login.aspx"
  @__w.Write(Velvarel.Node.Web.Resources._.Login_LetsGetStarted);
            
            #line default
            #line hidden
            @__w.Write("\r\n            </p>\r\n            <p>\r\n                ");
            
            #line 22 "..\..\Views\Home\Login.aspx"
   // The help resource is a format string whose {0} receives the forum address passed here.
   @__w.Write(string.Format(Velvarel.Node.Web.Resources._.Login_HelpAtForums, "https://support.example/forums"));
            
            #line default
            #line hidden
            @__w.Write("\r\n            </p> \r\n        \r\n            ");
            
            #line 25 "..\..\Views\Home\Login.aspx"
         // Unboxing cast: ViewData["failed"] must be present and hold a bool, or this throws.
         if ((bool)ViewData["failed"])
        {
            
            #line default
            #line hidden
            @__w.Write("\r\n                <label class=\"error\" style=\"text-align: center;\">");
            
            #line 27 "..\..\Views\Home\Login.aspx"
                                               // The error message is HTML-encoded before it goes
                                               // into the centered error label.
                                               @__w.Write(System.Web.HttpUtility.HtmlEncode(ViewData["ErrorMessage"]));
            
            #line default
            #line hidden
            @__w.Write("</label>\r\n            ");
            
            #line 28 "..\..\Views\Home\Login.aspx"
        }
            
            #line default
            #line hidden
            
            #line 29 "..\..\Views\Home\Login.aspx"
// Writes 538 bytes from offset 20951, where the home index view's last slice ends (18842 + 2109).
WriteUTF8ResourceString(@__w,20951,538,true);

            #line default
            #line hidden
            
            #line 30 "..\..\Views\Home\Login.aspx"
                                        @__w.Write(Velvarel.Node.Web.Resources._.Login_Email);
            
            #line default
            #line hidden
            @__w.Write(":</label></td>\r\n                        <td class=\"formField\">");
            
            #line 31 "..\..\Views\Home\Login.aspx"
                                              // The email box is bound to Model.Email, with the
                                              // class required, input type email, and a maximum
                                              // length of 128 characters.
                                              @__w.Write(Html.TextBoxFor(model => model.Email, new { @class = "required", type = "email", maxlength = "128" }));
            
            #line default
            #line hidden
            // The details section starts hidden with display:none.
            @__w.Write("</td>\r\n                        <td class=\"formStatus\"></td>\r\n                  " +
                    "  </tr>\r\n                </table>\r\n                <div id=\"loginDetailsForm\"" +
                    " style=\"display:none;\">\r\n                ");
            
            #line 37 "..\..\Views\Home\Login.aspx"
       // AccountActivated is nullable. Only a value of true adds the WelcomeBackForm partial; null
       // and false skip it.
       if(Model.AccountActivated.HasValue && Model.AccountActivated.Value) {
            
            #line default
            #line hidden
            
            #line 38 "..\..\Views\Home\Login.aspx"
  Html.RenderPartial("WelcomeBackForm"); 
            
            #line default
            #line hidden
            
            #line 38 "..\..\Views\Home\Login.aspx"
                                       }
            
            #line default
            #line hidden
            
            #line 39 "..\..\Views\Home\Login.aspx"
// Writes 272 bytes from offset 21489, which is 20951 + 538.
WriteUTF8ResourceString(@__w,21489,272,true);

            #line default
            #line hidden
            
            #line 43 "..\..\Views\Home\Login.aspx"
  // The sign-in label lands inside an attribute value that the next literal closes.
  @__w.Write(Velvarel.Node.Web.Resources._.SignIn);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                        </td>\r\n                        <td class=\"formS" +
                    "tatus\"></td>\r\n                    </tr>\r\n                </table>\r\n              " +
                    "  ");
            
            #line 47 "..\..\Views\Home\Login.aspx"
           // A hidden field carries AccountActivated back with the form post, so its value
           // survives the round trip.
           @__w.Write(Html.HiddenFor(model => model.AccountActivated));
            
            #line default
            #line hidden
            @__w.Write("\r\n            </form>\r\n        </fieldset>\r\n    </div>\r\n    \r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(System.Web.UI.Control @__ctrl) {
            global::ASP.views_home_login_aspx @__ctrl1 = ((global::ASP.views_home_login_aspx)(@__ctrl));
            // The page Title is set to empty before the master page and content templates are set
            // up.
            @__ctrl1.Title = "";
            @__ctrl1.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            // The three keys name the master page placeholders. Each builder installs its render
            // delegate.
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control2)));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control3)));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control4)));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            // The string resource is attached before the tree is built, so the two slices in
            // MainContent can be read.
            this.SetStringResourcePointer(global::ASP.views_home_login_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_home_login_aspx.@__fileDependencies);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            // Returns a fixed value for this page type.
            return 1390162775;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            // Handler entry point. The base pipeline runs FrameworkInitialize and then renders.
            base.ProcessRequest(context);
        }
    }
}

#pragma warning restore 1591
