/*
 * Renders a footer fieldset of device, network, contribution and data set figures from a
 * MasterViewModel. The ContributionSettings view includes it as the "FooterStats" partial. This
 * view has no master page or content templates. The control tree attaches a single render delegate
 * that writes two list columns, each row gated by model flags. Four hidden fields are written in
 * every case. The static fields are loaded once by the first constructor call and shared by all
 * instances.
 */
using System.Web.Mvc.Html;

namespace ASP {
    
    
    /// <summary>
    ///views_configuration_footerstats_aspx 的帮助器类
    ///</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_configuration_footerstats_aspx : global::System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.MasterViewModel>, global::System.Web.SessionState.IRequiresSessionState, global::System.Web.IHttpHandler {
        
        /// <summary>
        /// Guards the one-time load of the string resource and the dependency list.
        /// </summary>
        private static bool @__initialized;
        
        private static object @__stringResource;
        
        private static object @__fileDependencies;

        /// <summary>
        /// Registers only this .aspx file as a dependency, because the view uses no master page.
        /// </summary>
        public views_configuration_footerstats_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Configuration/FooterStats.aspx";
            if ((global::ASP.views_configuration_footerstats_aspx.@__initialized == false)) {
                global::ASP.views_configuration_footerstats_aspx.@__stringResource = this.ReadStringResource();
                global::ASP.views_configuration_footerstats_aspx.@__fileDependencies = this.GetWrappedFileDependencies(new string[] {
                        "~/Views/Configuration/FooterStats.aspx"});
                global::ASP.views_configuration_footerstats_aspx.@__initialized = true;
            }
        }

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

        #region 生成的页面代码
		#pragma warning disable 1591

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void __BuildControlTree(views_configuration_footerstats_aspx @__ctrl) {
            
            #line 1 "..\..\Configuration\FooterStats.aspx"
this.InitializeCulture();
            

#line default
#line hidden
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.__Render__control1));
        }
        
        /// <summary>
        /// Writes both columns. Each list row is emitted only when its condition holds, and every
        /// "GB" suffix is literal text rather than part of the model value.
        /// </summary>
        private void __Render__control1(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\r\n<!--footer stats columns-->\r\n<fieldset class=\"lightBlueFieldset\">\r\n    <div c" +
                    "lass=\"footerColumn\">\r\n        <ul>\r\n        ");

#line 8 "..\..\Configuration\FooterStats.aspx"
         // The device name row is skipped when DeviceName is null or empty.
         if (!string.IsNullOrEmpty(Model.DeviceName))
        {

#line default
#line hidden
            @__w.Write("\r\n            <li><label class=\"footerLabel\">");

#line 10 "..\..\Configuration\FooterStats.aspx"
                                      @__w.Write(Velvarel.Node.Web.Resources._.DeviceName);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"DeviceName\">");

#line 10 "..\..\Configuration\FooterStats.aspx"
                                                                                      @__w.Write(Model == null ? string.Empty : Model.DeviceName);

#line default
#line hidden
            @__w.Write("</span></li>\r\n        ");

#line 11 "..\..\Configuration\FooterStats.aspx"
        }
        
        // Speed rows appear outside first-run mode, or in it once CompletedStep reaches 2. For
        // example, IsOobe true with step 1 hides them, while step 2 shows them.
        if (!Model.IsOobe || Model.CompletedStep >= 2)
        {

#line default
#line hidden
            @__w.Write("\r\n            <li><label class=\"footerLabel\">");

#line 14 "..\..\Configuration\FooterStats.aspx"
                                      @__w.Write(Velvarel.Node.Web.Resources._.NetworkDownloadSpeed);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"DownloadSpeed\">");

#line 14 "..\..\Configuration\FooterStats.aspx"
                                                                                          @__w.Write(Model.DownloadSpeedDisplay);

#line default
#line hidden
            @__w.Write("</span> ");

#line 14 "..\..\Configuration\FooterStats.aspx"
                                                                                                                              @__w.Write(Model.DownloadSpeedSuffix);

#line default
#line hidden
            @__w.Write("</li>\r\n            <li><label class=\"footerLabel\">");

#line 15 "..\..\Configuration\FooterStats.aspx"
                                      @__w.Write(Velvarel.Node.Web.Resources._.NetworkUploadSpeed);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"UploadSpeed\">");

#line 15 "..\..\Configuration\FooterStats.aspx"
                                                                                        @__w.Write(Model.UploadSpeedDisplay);

#line default
#line hidden
            @__w.Write("</span> ");

#line 15 "..\..\Configuration\FooterStats.aspx"
                                                                                                                        @__w.Write(Model.UploadSpeedSuffix);

#line default
#line hidden
            @__w.Write("</li>\r\n        ");

#line 16 "..\..\Configuration\FooterStats.aspx"
        }
        

#line default
#line hidden

#line 17 "..\..\Configuration\FooterStats.aspx"
         // The maximum contribution row needs both IsContribEnabled and CanContribute. The pledged
         // row in the right column uses the same test.
         if (Model.IsContribEnabled && Model.CanContribute)
        {

#line default
#line hidden
            @__w.Write("\r\n            <li><label id=\"maxContribLabel\" class=\"footerLabel\">");

#line 19 "..\..\Configuration\FooterStats.aspx"
                                                          @__w.Write(Velvarel.Node.Web.Resources._.MaximumContributionAllowed);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"maxContribValue\">");

#line 19 "..\..\Configuration\FooterStats.aspx"
                                                                                                              @__w.Write(Model.MaximumContributionAmount);

#line default
#line hidden
            @__w.Write("GB</span></li>\r\n        ");

#line 20 "..\..\Configuration\FooterStats.aspx"
        }

#line default
#line hidden
            @__w.Write("\r\n        </ul>\r\n    </div>\r\n    <div id=\"rightFooterColumn\" class=\"footerColumn" +
                    "\">\r\n        <ul>\r\n            ");

#line 24 "..\..\Configuration\FooterStats.aspx"
             if (Model.IsContribEnabled && Model.CanContribute)
            {

#line default
#line hidden
            @__w.Write("\r\n                <li><label class=\"footerLabel\">");

#line 26 "..\..\Configuration\FooterStats.aspx"
                                          @__w.Write(Velvarel.Node.Web.Resources._.PledgedContribution);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"committedStorageQuotaLabel\">");

#line 26 "..\..\Configuration\FooterStats.aspx"
                                                                                                   @__w.Write(Model.CommittedStorageQuota);

#line default
#line hidden
            @__w.Write("GB</span></li>\r\n            ");

#line 27 "..\..\Configuration\FooterStats.aspx"
            }

#line default
#line hidden

#line 28 "..\..\Configuration\FooterStats.aspx"
             // The data set rows need mapped sync folders and a DatasetTotalSize above 0. A size
             // of exactly 0 hides all three rows.
             if (Model.AreSyncFoldersMapped && Model.DatasetTotalSize > 0)
            {

#line default
#line hidden
            @__w.Write("\r\n                <li><label class=\"footerLabel\">");

#line 30 "..\..\Configuration\FooterStats.aspx"
                                         @__w.Write(Velvarel.Node.Web.Resources._.DataSetSize);

#line default
#line hidden
            @__w.Write(":</label> ");

#line 30 "..\..\Configuration\FooterStats.aspx"
                                                               @__w.Write(Model.DatasetTotalSize);

#line default
#line hidden
            @__w.Write("GB</li>\r\n                <li><label class=\"footerLabel\">");

#line 31 "..\..\Configuration\FooterStats.aspx"
                                         @__w.Write(Velvarel.Node.Web.Resources._.DailyRateOfChange);

#line default
#line hidden
            @__w.Write(":</label> ");

#line 31 "..\..\Configuration\FooterStats.aspx"
                                                                   @__w.Write(Model.RateOfChange);

#line default
#line hidden
            @__w.Write("GB</li>\r\n                <li><label class=\"footerLabel\">");

#line 32 "..\..\Configuration\FooterStats.aspx"
                                         @__w.Write(Velvarel.Node.Web.Resources._.EstimatedSyncTime);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"seedingTimeLabel\">");

#line 32 "..\..\Configuration\FooterStats.aspx"
                                                                                           @__w.Write(Model.SeedingTime);

#line default
#line hidden
            @__w.Write("</span></li>\r\n            ");

#line 33 "..\..\Configuration\FooterStats.aspx"
            }

#line default
#line hidden
            @__w.Write("\r\n        </ul>\r\n        ");

#line 35 "..\..\Configuration\FooterStats.aspx"
        // These four hidden fields are written whatever the conditions above decided, so their
        // values are in the markup even when the matching rows are hidden. When the view is
        // rendered inside a form, they are posted with it.
        @__w.Write(Html.HiddenFor(m => m.IsContribEnabled));

#line default
#line hidden
            @__w.Write("\r\n        ");

#line 36 "..\..\Configuration\FooterStats.aspx"
        @__w.Write(Html.HiddenFor(m => m.DatasetTotalSize));

#line default
#line hidden
            @__w.Write("\r\n        ");

#line 37 "..\..\Configuration\FooterStats.aspx"
        @__w.Write(Html.HiddenFor(m => m.MaximumContributionAmount));

#line default
#line hidden
            @__w.Write("\r\n        ");

#line 38 "..\..\Configuration\FooterStats.aspx"
        @__w.Write(Html.HiddenFor(m => m.SeedingTimeSeconds));

#line default
#line hidden
            @__w.Write("\r\n    </div>\r\n</fieldset>\r\n<!--end footer stats columns-->\r\n");

        }
        
        /// <summary>
        /// Sets the resource pointer before building the tree, then attaches the shared dependency
        /// list.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            base.SetStringResourcePointer(global::ASP.views_configuration_footerstats_aspx.@__stringResource, 0);
            this.__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_configuration_footerstats_aspx.@__fileDependencies);
        }
        
        /// <summary>
        /// Returns a fixed value for this view type.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            return 1382582989;
        }
        
        /// <summary>
        /// Hands request processing to the base page.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(global::System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }

        #pragma warning restore 1591
		#endregion
    }
}
