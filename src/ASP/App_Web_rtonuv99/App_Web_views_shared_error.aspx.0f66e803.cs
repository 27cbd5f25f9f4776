namespace ASP {
    #line 1 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System;
    
    #line default
    #line hidden
    
    #line 6 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    
    #line default
    #line hidden
    
    #line 7 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    
    #line default
    #line hidden
    
    #line 8 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    
    #line default
    #line hidden
    
    #line 9 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System.Web.Security;
    
    #line default
    #line hidden
    
    #line 15 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System.Web.Mvc;
    
    #line default
    #line hidden
    
    #line 16 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System.Web.Mvc.Ajax;
    
    #line default
    #line hidden
    
    #line 17 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System.Web.Mvc.Html;
    
    #line default
    #line hidden
    
    #line 10 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using System.Web.Routing;
    
    #line default
    #line hidden
    
    #line 11 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using Velvarel.Core;
    
    #line default
    #line hidden
    
    #line 12 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using Velvarel.Core.Utilities;
    
    #line default
    #line hidden
    
    #line 13 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using Velvarel.Data;
    
    #line default
    #line hidden
    
    #line 14 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
    using Velvarel.Security.Entities;
    
    #line default
    #line hidden
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.PreserveWhitespaceWebFileParser", "4.0.0.0")] public class views_shared_error_aspx
 : System.Web.Mvc.ViewPage, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        
        protected System.Web.UI.HtmlControls.HtmlImage Img1;
        
        protected System.Web.UI.HtmlControls.HtmlAnchor A1;
        
        static bool __initialized;
        
        static object __stringResource;

        static object __fileDependencies;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()] public views_shared_error_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Shared/Error.aspx";
            if ((__initialized == false)) {
                __stringResource = this.ReadStringResource();
                string[] dependencies = new string[] {
                        "~/Views/Shared/Error.aspx"};
                __fileDependencies = this.GetWrappedFileDependencies(dependencies);
                __initialized = true;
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

        #region Control Tree Initialization

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control2() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();


            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "Content-Type");
            @__ctrl.Content = "text/html; charset=iso-8859-1";

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control3() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();


            @__ctrl.Name = "description";
            @__ctrl.Content = "";

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control4() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();


            @__ctrl.Name = "keywords";
            @__ctrl.Content = "";

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlLink __BuildControl__control5() {
            System.Web.UI.HtmlControls.HtmlLink @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlLink();


            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("rel", "stylesheet");
            @__ctrl.Href = "~/Content/css/smf-dash.css";

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlTitle __BuildControl__control6() {
            System.Web.UI.HtmlControls.HtmlTitle @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlTitle();

            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));

            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("Velvarel Cooperative Storage Cloud"));
            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlHead __BuildControlHead1() {
            System.Web.UI.HtmlControls.HtmlHead @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlHead("head");

            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            this.Head1 = @__ctrl;
            @__ctrl.ID = "Head1";

            System.Web.UI.HtmlControls.HtmlMeta @__ctrl2 = @__BuildControl__control2();

            @__parser.AddParsedSubObject(@__ctrl2);

            System.Web.UI.HtmlControls.HtmlMeta @__ctrl3 = @__BuildControl__control3();

            @__parser.AddParsedSubObject(@__ctrl3);

            System.Web.UI.HtmlControls.HtmlMeta @__ctrl4 = @__BuildControl__control4();

            @__parser.AddParsedSubObject(@__ctrl4);

            System.Web.UI.HtmlControls.HtmlLink @__ctrl5 = @__BuildControl__control5();

            @__parser.AddParsedSubObject(@__ctrl5);

            System.Web.UI.HtmlControls.HtmlTitle @__ctrl6 = @__BuildControl__control6();

            @__parser.AddParsedSubObject(@__ctrl6);


            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlImage __BuildControlImg1() {
            System.Web.UI.HtmlControls.HtmlImage @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlImage();

            this.Img1 = @__ctrl;
            @__ctrl.ID = "Img1";

            @__ctrl.Src = "~/Content/images/logo.gif";
            @__ctrl.Alt = "Velvarel";

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private System.Web.UI.HtmlControls.HtmlAnchor __BuildControlA1() {
            System.Web.UI.HtmlControls.HtmlAnchor @__ctrl;

            @__ctrl = new System.Web.UI.HtmlControls.HtmlAnchor();

            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            this.A1 = @__ctrl;
            @__ctrl.ID = "A1";

            @__ctrl.HRef = "~";

            System.Web.UI.HtmlControls.HtmlImage @__ctrl7 = @__BuildControlImg1();

            @__parser.AddParsedSubObject(@__ctrl7);

            return @__ctrl;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.VirtualClassBuilder", "4.0.0.0")] private void __BuildControlTree(views_shared_error_aspx @__ctrl) {
            this.InitializeCulture();
            System.Web.UI.HtmlControls.HtmlHead @__ctrl2 = this.__BuildControlHead1();

            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));

            @__parser.AddParsedSubObject(@__ctrl2);

            System.Web.UI.HtmlControls.HtmlAnchor @__ctrl4 = this.__BuildControlA1();

            @__parser.AddParsedSubObject(@__ctrl4);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.__Render__control1));
        }
        
        private void __Render__control1(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            
            #line 3 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
  __w.Write("\r\n\r\n<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\" >\r\n");

#line default
#line hidden

            
            #line 8 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
      parameterContainer.Controls[0].RenderControl(__w);

            
            #line default
            #line hidden
            __w.Write("\r\n<body>\r\n    <div id=\"topleft\">\r\n    </div>\r\n    <div id=\"topright\">\r\n    </div>\r\n    <div id=\"top\">\r\n        <div id=\"container\">\r\n            <div class=\"ccontainer\">\r\n                <div class=\"logo\">\r\n                   ");


#line 19 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
              parameterContainer.Controls[1].RenderControl(__w);

            
            #line default
            #line hidden
            this.WriteUTF8ResourceString(__w, 2916, 1441, true);


#line 21 "..\..\..\StorageCloud\Views\Shared\Error.aspx"
                                __w.Write(System.Web.HttpUtility.HtmlEncode(Util.GetAssemblyCopyright()));

            
            #line default
            #line hidden
            __w.Write("\r\n                    </p>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</body>\r\n</html>");

        }
        
        #line default
        #line hidden
        
        




        #region Framework Next Gen

		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		protected override void FrameworkInitialize() {
			base.FrameworkInitialize();
            base.SetStringResourcePointer(__stringResource, 0);
            this.__BuildControlTree(this);
            this.AddWrappedFileDependencies(__fileDependencies);
		}

        #endregion

        #endregion

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            return -1158668896;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()][global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.PageHandlerFactory", "4.0.0.0")] public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}

namespace __ASP {
    
    
    /// <summary>
    /// FastObjectFactory_app_web_rtonuv99 class.
    /// <para>This class contains methods to create an object of type *.aspx/*.master in an optimized way</para>
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.PreserveWhitespaceWebFileParser", "4.0.0.0")]
    internal class FastObjectFactory_app_web_rtonuv99 {
        
        private FastObjectFactory_app_web_rtonuv99() {
        }
        
        private static object Create_ASP_views_shared_nolayout_master() {
            return new ASP.views_shared_nolayout_master();
        }
        
        private static object Create_ASP_views_shared_site_master() {
            return new ASP.views_shared_site_master();
        }
        
        private static object Create_ASP_views_shared_error_aspx() {
            return new ASP.views_shared_error_aspx();
        }
    }
}
