/*
 * Renders the end-user licence agreement view inside the site master page, filling its Title,
 * AdditionalHead and MainContent placeholders. The first instance loads a string resource and a
 * file dependency list into static fields. FrameworkInitialize points the page at that resource
 * before building the control tree, so the long agreement text in MainContent can be streamed from
 * it by offset and length. The main region ends with a form that posts to /Home/EulaPost.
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
    using System.Security.Principal;
    
    
    [System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_home_eula_aspx : System.Web.Mvc.ViewPage, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        /// <summary>
        /// Becomes true once the two statics below are filled. Later instances skip the setup.
        /// </summary>
        private static bool @__initialized;
        
        private static object @__stringResource;
        
        private static object @__fileDependencies;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_home_eula_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Home/Eula.aspx";
            // Only the first construction reads the resource and wraps the dependency list. Both
            // are kept in statics and shared by every later instance.
            if ((global::ASP.views_home_eula_aspx.@__initialized == false)) {
                global::ASP.views_home_eula_aspx.@__stringResource = this.ReadStringResource();
                string[] dependencies;
                dependencies = new string[2];
                dependencies[0] = "~/Views/Home/Eula.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                // The view and its master page are the two files listed as dependencies.
                global::ASP.views_home_eula_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_home_eula_aspx.@__initialized = true;
            }
        }
        
        /// <summary>
        /// Direct cast: a profile of any other type makes this getter throw InvalidCastException.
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
            // The Title region renders through __Render__control2 rather than through child
            // controls.
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
        }
        
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    ");
            
            #line 3 "..\..\Views\Home\Eula.aspx"
            @__w.Write(Velvarel.Node.Web.Resources._.PageTitle_Eula);
            
            #line default
            #line hidden
            @__w.Write("\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control3(System.Web.UI.Control @__ctrl) {
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            // The head region has no dynamic parts, so it is added as one literal child that links
            // the agreement stylesheet.
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n<link media=\"screen\" type=\"text/css\" rel=\"Stylesheet\" href=\"/Content/cs" +
                        "s/eula.css\" />\r\n"));
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control4(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control4));
        }
        
        private void @__Render__control4(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            
        #line 8 "..\..\Views\Home\Eula.aspx"
// Streams 18372 bytes from offset 0 of the string resource set in FrameworkInitialize. The offset
// and length must match that resource, or text from elsewhere in it is written.
WriteUTF8ResourceString(@__w,0,18372,false);

        
        #line default
        #line hidden
            
        #line 8 "..\..\Views\Home\Eula.aspx"
           @__w.Write(System.Web.HttpUtility.HtmlEncode(Velvarel.Core.Util.GetAssemblyCopyright()));
        
        #line default
        #line hidden
            // The accept input is a named submit button, so a post made with it carries an
            // "accept" field holding the button label.
            @__w.Write("</p>\r\n    </div>\r\n\r\n    <form id=\"acceptForm\" action=\"/Home/EulaPost\" method=\"p" +
                    "ost\">\r\n        <input class=\"button\" type=\"submit\" name=\"accept\" value=\"");
            
        #line 13 "..\..\Views\Home\Eula.aspx"
                                                              @__w.Write(Velvarel.Node.Web.Resources._.Accept);
            
        #line default
            
        #line hidden
            // A button with no type attribute submits the same form, but without the "accept"
            // field.
            @__w.Write("\" />\r\n        <button class=\"button\">");
            
        #line 14 "..\..\Views\Home\Eula.aspx"
                          @__w.Write(Velvarel.Node.Web.Resources._.Decline);
            
        #line default
            
        #line hidden
            @__w.Write("</button>\r\n    </form>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(System.Web.UI.Control @__ctrl) {
            global::ASP.views_home_eula_aspx @__ctrl1 = ((global::ASP.views_home_eula_aspx)(@__ctrl));
            // The master page and culture are set before any content template is added.
            @__ctrl1.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            // Each key names a master page placeholder. The builder method runs when the master
            // instantiates that template.
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control2)));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control3)));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control4)));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            // Base initialization runs first. The resource pointer is then set before the tree is
            // built, so the render methods can read their slices from it. The file dependencies
            // are added last.
            base.FrameworkInitialize();
            this.SetStringResourcePointer(global::ASP.views_home_eula_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_home_eula_aspx.@__fileDependencies);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            // Returns a fixed value for this page type.
            return 432112658;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            // Handler entry point. The base page pipeline calls FrameworkInitialize and then
            // renders.
            base.ProcessRequest(context);
        }
    }
}

#pragma warning restore 1591
