namespace ASP
{
    using System;
    using System.Web.Profile;
    using System.Web.UI;
    
    
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class views_diagnostics_index_aspx : System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.DiagnosticsViewModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        
        private static bool @__initialized;
        
        private static global::System.Object @__stringResource;
        
        private static global::System.Object @__fileDependencies;
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_diagnostics_index_aspx() {
            string[] dependencies;
            this.AppRelativeVirtualPath = "~/Views/Diagnostics/Index.aspx";
            if ((global::ASP.views_diagnostics_index_aspx.@__initialized == false)) {
                global::ASP.views_diagnostics_index_aspx.@__stringResource = this.ReadStringResource();
                dependencies = new string[2];
                dependencies[0] = "~/Views/Diagnostics/Index.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                global::ASP.views_diagnostics_index_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_diagnostics_index_aspx.@__initialized = true;
            }
        }
        
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(Context.Profile));
            }
        }
        
        protected global::System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control2(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new global::System.Web.UI.RenderMethod(this.@__Render__control2));
        }
        
        private void @__Render__control2(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    ");
            @__w.Write(global::Velvarel.Node.Web.Resources._.Diagnostics);
            @__w.Write("\r\n");
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control3(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new global::System.Web.UI.RenderMethod(this.@__Render__control3));
        }
        
        private void @__Render__control3(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            this.WriteUTF8ResourceString(@__w, 0, 542, true);
            @__w.Write(global::Velvarel.Node.Web.Resources._.Stop);
            @__w.Write("\" : \"");
            @__w.Write(global::Velvarel.Node.Web.Resources._.Start);
            this.WriteUTF8ResourceString(@__w, 542, 1855, true);
            @__w.Write(1073741824L);
            @__w.Write(", 2));\r\n                $(\"#amountOfContributedStorageUsed\").html(roundNumber(response.AmountOfContributedS" +
                    "torageUsed / ");
            @__w.Write(1073741824L);
            @__w.Write(", 2));\r\n                $(\"#lastHeartBeat\").html(response.LastHeartBeat);\r\n                $(" +
                    "\"#metrics\").unblock();\r\n            }\r\n        });\r\n    }\r\n</script>\r\n");
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control4(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new global::System.Web.UI.RenderMethod(this.@__Render__control4));
        }
        
        private void @__Render__control4(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("   \r\n<div id=\"vtab\">\r\n    <div style=\"float:right; width:120px; text-align: rig" +
                    "ht;position:absolute; right:0px; top:30px;\">\r\n        <div id=\"progressbar\"></di" +
                    "v>\r\n        <a id=\"refreshnow\" href=\"#\">");
            @__w.Write(global::Velvarel.Node.Web.Resources._.RefreshNow);
            @__w.Write("</a> <a id=\"timertoggle\" href=\"#\">");
            @__w.Write(global::Velvarel.Node.Web.Resources._.Stop);
            @__w.Write("</a>\r\n      </div>\r\n    <div class=\"contentWrapper\">\r\n      <div id=\"metrics\">\r\n" +
                    "        <div>");
            @__w.Write(global::Velvarel.Node.Web.Resources._.TotalNumberOfSyncingFolders);
            @__w.Write(": <span id=\"numberOfFoldersBeingSyncd\">");
            @__w.Write(Model.NumberOfFoldersBeingSyncd);
            @__w.Write("</span></div>\r\n        <div>");
            @__w.Write(global::Velvarel.Node.Web.Resources._.TotalNumberOfSyncingFiles);
            @__w.Write(": <span id=\"numberOfFilesBeingSyncd\">");
            @__w.Write(Model.NumberOfFilesBeingSyncd);
            @__w.Write("</span></div>\r\n        <div>");
            @__w.Write(global::Velvarel.Node.Web.Resources._.AmountOfDataSyncingWithDevice);
            @__w.Write(": <span id=\"totalAmountOfSyncingData\">");
            @__w.Write(Math.Round((Model.TotalAmountOfSyncingData / 1073741824.0f), 2));
            @__w.Write("</span>GB</div>\r\n        <div>");
            @__w.Write(global::Velvarel.Node.Web.Resources._.AmountOfStorageDeviceContributes);
            @__w.Write(": <span id=\"amountOfContributedStorageUsed\">");
            @__w.Write(Math.Round((Model.AmountOfContributedStorageUsed / 1073741824.0f), 2));
            @__w.Write("</span>GB</div>\r\n        <div>");
            @__w.Write(global::Velvarel.Node.Web.Resources._.LasHeartbeat);
            @__w.Write(": <span id=\"lastHeartBeat\">");
            @__w.Write(Model.LastHeartBeat);
            @__w.Write("</span></div>\r\n      </div>\r\n    </div>\r\n    <ul id=\"secondaryNav\">\r\n        <li" +
                    " class=\"device_status\"><a href=\"#\">");
            @__w.Write(global::Velvarel.Node.Web.Resources._.DeviceStatus);
            @__w.Write("</a></li>\r\n    </ul>\r\n</div>\r\n");
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(global::ASP.views_diagnostics_index_aspx @__ctrl) {
            @__ctrl.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            this.AddContentTemplate("Title", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control2)));
            this.AddContentTemplate("AdditionalHead", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control3)));
            this.AddContentTemplate("MainContent", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control4)));
            @__ctrl.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__ctrl.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__ctrl.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(global::ASP.views_diagnostics_index_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_diagnostics_index_aspx.@__fileDependencies);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            return 812317873;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(global::System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}

namespace __ASP {
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    internal class FastObjectFactory_app_web_azkqtqqk {

        private FastObjectFactory_app_web_azkqtqqk()
        {
        }

        private static object Create_ASP_views_diagnostics_index_aspx() {
            ASP.views_diagnostics_index_aspx result = new ASP.views_diagnostics_index_aspx();
            return result;
        }
    }
}
