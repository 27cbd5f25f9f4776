/*
 * Renders the registration part of a login page as a bordered three-column table. Each row holds a
 * localized label, an input bound to a `LoginDataModel` property, and a status cell. The
 * constructor caches the control's string resource once, in static fields. `FrameworkInitialize`
 * then hands that resource to the base class and installs `__Render__control1` as the render
 * delegate. From then on, rendering writes literal markup straight to the writer, interleaved with
 * resource text and HTML-helper output. A second class, in the `__ASP` namespace, holds one
 * parameterless factory method per view, each returning a new instance typed as `object`.
 */
namespace ASP {
    
    
    public class views_home_registrationform_ascx : System.Web.Mvc.ViewUserControl<Velvarel.Node.Web.Models.LoginDataModel> {
        
        /// <summary>
        /// Set by the first instance constructed; later instances see `true` and reuse the cached
        /// resource instead of reading it again.
        /// </summary>
        private static bool @__initialized;
        
        /// <summary>
        /// Shared by every instance of this control. It must be filled by the constructor before
        /// `FrameworkInitialize` passes it to `SetStringResourcePointer`.
        /// </summary>
        private static object @__stringResource;

        [System.Diagnostics.DebuggerNonUserCode()]
        public views_home_registrationform_ascx() {
            this.AppRelativeVirtualPath = "~/Views/Home/RegistrationForm.ascx";
            if ((global::ASP.views_home_registrationform_ascx.@__initialized == false)) {
                global::ASP.views_home_registrationform_ascx.@__stringResource = this.@ReadStringResource();
                global::ASP.views_home_registrationform_ascx.@__initialized = true;
            }
        }
        
        /// <summary>
        /// Casts the current context's profile to `DefaultProfile`; the cast throws if the
        /// configured profile is of another type.
        /// </summary>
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
        private void @__BuildControlTree(ASP.views_home_registrationform_ascx @__ctrl) {
            // Rendering goes through this delegate rather than child controls, so any markup
            // change belongs in `__Render__control1`.
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control1));
        }
        
        /// <summary>
        /// Output order matters: the literal strings open and close the table cells around each
        /// helper call, so removing or reordering a write leaves the HTML unbalanced.
        /// </summary>
        private void @__Render__control1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\r\n                    <table class=\"loginForm RegistrationForm\" border=\"1\">\r\n                        <" +
                    "tr>\r\n                            <td class=\"loginLabel\" colspan=\"3\"><div id=\"registrati" +
                    "onLabel\">");
    
    #line 4 "..\..\Views\Home\RegistrationForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Login_RegistrationInstructions);
    
    #line default
    #line hidden
            @__w.Write("</div></td>\r\n                        </tr>\r\n                        <tr>\r\n                 " +
                    "           <td class=\"formLabel\"><label>");
    
    #line 7 "..\..\Views\Home\RegistrationForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Login_FirstName);
    
    #line default
    #line hidden
            @__w.Write(":</label></td>\r\n                            <td class=\"formField\">");
    
    #line 8 "..\..\Views\Home\RegistrationForm.ascx"
            // The anonymous object becomes HTML attributes; `@class` is needed because `class` is
            // a C# keyword. Marks the field required, caps input at 100 characters, and puts the
            // localized required-message in the title.
            @__w.Write(System.Web.Mvc.Html.InputExtensions.TextBoxFor(base.@Html, model => model.FirstName, new {
                    @class = "required",
                    title = Velvarel.Node.Web.Resources.@_.Login_ValidatorMessage_FirstNameRequired,
                    maxlength = "100"
        }));
    
    #line default
    #line hidden
            @__w.Write("</td>\r\n                            <td class=\"formStatus\">&nbsp;<span class=\"requiredEleme" +
                    "nt\">*</span></td>\r\n                        </tr>\r\n                        <tr>\r\n  " +
                    "                          <td class=\"formLabel\"><label>");
    
    #line 13 "..\..\Views\Home\RegistrationForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Login_LastName);
    
    #line default
    #line hidden
            @__w.Write(":</label></td>\r\n                            <td class=\"formField\">");
    
    #line 14 "..\..\Views\Home\RegistrationForm.ascx"
            // Last name is optional: no required class, and its status cell below stays empty,
            // unlike the asterisk rows.
            @__w.Write(System.Web.Mvc.Html.InputExtensions.TextBoxFor(base.@Html, model => model.LastName, new {
                    maxlength = "100"
        }));
    
    #line default
    #line hidden
            @__w.Write("</td>\r\n                            <td class=\"formStatus\"></td>\r\n                  " +
                    "      </tr>\r\n                        <tr>\r\n                            <td cla" +
                    "ss=\"formLabel\"><label>");
    
    #line 18 "..\..\Views\Home\RegistrationForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Password);
    
    #line default
    #line hidden
            @__w.Write(":</label></td>\r\n                            <td class=\"formField\">\r\n           " +
                    "                     ");
    
    #line 20 "..\..\Views\Home\RegistrationForm.ascx"
            // Requires at least 6 and at most 128 characters through the minlength and maxlength
            // attributes. The title carries the min-length message, and `testPassword` is called
            // with the new value whenever the field changes.
            @__w.Write(System.Web.Mvc.Html.InputExtensions.PasswordFor(base.@Html, model => model.Password, new {
                    @class = "required",
                    title = Velvarel.Node.Web.Resources.@_.Login_ValidatorMessage_PasswordMinLengthRequired,
                    maxlength = "128",
                    minlength = "6",
                    onchange = "testPassword(this.value);"
        }));
    
    #line default
    #line hidden
            // The anchor with id `passwordStrength` is written with no content, directly after the
            // password input and its asterisk.
            @__w.Write(" <span class=\"requiredElement\">*</span> <a id=\"passwordStrength\" class=\"minWidth bg" +
                    "Gray\">");
            @__w.Write("</a>\r\n                        </td>\r\n                            <td class=\"form" +
                    "Status\"></td>\r\n                        </tr>\r\n                        <tr>\r\n  " +
                    "                          <td class=\"formLabel\"><label>");
    
    #line 30 "..\..\Views\Home\RegistrationForm.ascx"
            @__w.Write(Velvarel.Node.Web.Resources.@_.Login_ConfirmPassword);
    
    #line default
    #line hidden
            @__w.Write(":</label></td>\r\n                            <td class=\"formField\">");
    
    #line 31 "..\..\Views\Home\RegistrationForm.ascx"
            // `equalto` points at `#Password`, the id `PasswordFor` gives the `Password` property
            // above. Renaming that property would break this link.
            @__w.Write(System.Web.Mvc.Html.InputExtensions.PasswordFor(base.@Html, model => model.ConfirmPassword, new {
                    @class = "required",
                    equalto = "#Password",
                    title = Velvarel.Node.Web.Resources.@_.Login_ValidatorMessage_ConfirmPasswordRequired,
                    maxlength = "128"
        }));
    
    #line default
    #line hidden
            // Closes the last row and the table opened in the first write.
            @__w.Write(" <span class=\"requiredElement\">*</span>\r\n                            </td>" +
                    "\r\n                            <td class=\"formStatus\"></td>\r\n                     " +
                    "   </tr>\r\n                    </table>\r\n");
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            // Offset 0 tells the base class where the shared resource begins for this control.
            SetStringResourcePointer(global::ASP.views_home_registrationform_ascx.@__stringResource, 0);
            @__BuildControlTree(this);
        }
    }
}
namespace __ASP {
    
    /// <summary>
    /// Maps each view to a method that constructs it directly. The private constructor means the
    /// class is only reached through its static members.
    /// </summary>
    internal class FastObjectFactory_app_web_akzw_vm2 {
        private FastObjectFactory_app_web_akzw_vm2() {
        }
        
        private static object Create_ASP_views_home_eula_aspx() {
            return new ASP.views_home_eula_aspx();
        }
        
        private static object Create_ASP_views_home_index_aspx() {
            return new ASP.views_home_index_aspx();
        }
        
        private static object Create_ASP_views_home_login_aspx() {
            return new ASP.views_home_login_aspx();
        }
        
        private static object Create_ASP_views_home_registrationform_ascx() {
            return new ASP.views_home_registrationform_ascx();
        }
        
        private static object Create_ASP_views_home_welcomebackform_ascx() {
            return new ASP.views_home_welcomebackform_ascx();
        }
    }
}
