/*
 * Renders the login form for a returning user: a greeting built from the model's first name, then
 * a single required password field, in a three-column table. The constructor caches the control's
 * string resource once per type. `FrameworkInitialize` passes that resource to the base class and
 * sets `__Render__control1` as the render delegate, which writes literal markup and helper output
 * in order.
 */
namespace ASP {
    
    
    public class views_home_welcomebackform_ascx : System.Web.Mvc.ViewUserControl<Velvarel.Node.Web.Models.LoginDataModel> {
        
        /// <summary>
        /// Becomes `true` after the first instance reads the string resource, so later
        /// constructions skip the read.
        /// </summary>
        private static bool @__initialized;
        
        private static object @__stringResource;

        [System.Diagnostics.DebuggerNonUserCode()]
        public views_home_welcomebackform_ascx() {
            this.AppRelativeVirtualPath = "~/Views/Home/WelcomeBackForm.ascx";
            if ((global::ASP.views_home_welcomebackform_ascx.@__initialized == false)) {
                global::ASP.views_home_welcomebackform_ascx.@__stringResource = this.@ReadStringResource();
                global::ASP.views_home_welcomebackform_ascx.@__initialized = true;
            }
        }
        
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        protected System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(ASP.views_home_welcomebackform_ascx @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control1));
        }
        
        private void @__Render__control1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\r\n                    <table class=\"loginForm\">\r\n                        <tr>\r\n" +
                    "                            <td class=\"loginLabel\" colspan=\"3\"><div id=\"welcomeB" +
                    "ackLabel\">");
    
    #line 4 "..\..\Views\Home\WelcomeBackForm.ascx"
            // Only the user-supplied first name is HTML-encoded before being inserted into the
            // template; the template text itself is written as is. Reading `Model.FirstName`
            // throws if the view receives no model.
            @__w.Write(string.Format(Velvarel.Node.Web.Resources.@_.Login_WelcomeBackTemplate, System.Web.HttpUtility.HtmlEncode(Model.FirstName)));
    
    #line default
    #line hidden
            @__w.Write("</div></td>\r\n                        </tr>\r\n                        <tr>\r\n   " +
                    "                         <td class=\"formLabel\"><label>");
    
    #line 7 "..\..\Views\Home\WelcomeBackForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Password);
    
    #line default
    #line hidden
            @__w.Write(":</label></td>\r\n                            <td class=\"formField\">");
    
    #line 8 "..\..\Views\Home\WelcomeBackForm.ascx"
            // Unlike registration, there is no minimum length here: just required with its own
            // localized message, and at most 128 characters.
            @__w.Write(System.Web.Mvc.Html.InputExtensions.PasswordFor(base.@Html, model => model.Password, new {
                    @class = "required",
                    title = Velvarel.Node.Web.Resources.@_.Login_ValidatorMessage_PasswordRequired,
                    maxlength = "128"
        }));
    
    #line default
    #line hidden
            // The status cell carries an extra `passwordValidation` class, which sets it apart
            // from the registration form's status cells.
            @__w.Write("</td>\r\n                            <td class=\"formStatus passwordValidation\">&nbsp" +
                    ";<span class=\"requiredElement\">*</span></td>\r\n                        </tr>\r\n " +
                    "                   </table>\r\n");
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            // Must follow `base.FrameworkInitialize()` and come before the control tree is built,
            // so the resource is in place when rendering is set up.
            SetStringResourcePointer(global::ASP.views_home_welcomebackform_ascx.@__stringResource, 0);
            @__BuildControlTree(this);
        }
    }
}
