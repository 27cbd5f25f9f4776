/*
 * Renders the configuration summary page from a HomeViewModel. The constructor fills three static
 * fields once per type: the string resource and the wrapped file dependency on the .aspx. Each
 * page instance then runs FrameworkInitialize, which attaches that shared state and calls
 * __BuildControlTree. __BuildControlTree sets __Render__control1 as the page's render delegate, so
 * the whole page comes from one sequence of Write calls. That output covers device name and
 * location, bandwidth capacity and schedule, and one label/value row per sync folder.
 */
#pragma warning disable 1591

namespace ASP {
    #line 1 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
    using Velvarel.Node.Web.Resources;

    #line default
    #line hidden
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.Linq.Expressions;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Profile;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    
    /// <summary>
    /// Page handler for ~/Views/Configuration/ConfigurationSummary.aspx, typed to HomeViewModel.
    /// IRequiresSessionState gives the request read/write session access, and IHttpHandler routes
    /// requests to ProcessRequest below.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_configuration_configurationsummary_aspx : System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.HomeViewModel>, System.Web.SessionState.IRequiresSessionState, IHttpHandler {
        
        /// <summary>
        /// Shared by every instance of this page type. It becomes true after the first constructor
        /// has read the string resource and wrapped the dependencies, so later instances reuse that
        /// work instead of repeating it per request.
        /// </summary>
        static bool @__initialized;
        
        /// <summary>
        /// Value returned by ReadStringResource. FrameworkInitialize hands it to
        /// SetStringResourcePointer at offset 0 for every instance.
        /// </summary>
        static object @__stringResource;
        
        /// <summary>
        /// Wrapped dependency list built once from the single path in the constructor. Each
        /// instance attaches it in FrameworkInitialize, so a change to that .aspx file is tied to
        /// this page.
        /// </summary>
        static object @__fileDependencies;
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public views_configuration_configurationsummary_aspx() {
            // Runs on every construction, not only the first, so each instance carries its own
            // virtual path. The same path is the single file dependency registered below.
            this.AppRelativeVirtualPath = "~/Views/Configuration/ConfigurationSummary.aspx";
            // Static setup happens only while __initialized is false. After the first pass the
            // constructor only sets the path.
            if ((global::ASP.views_configuration_configurationsummary_aspx.@__initialized == false)) {
                global::ASP.views_configuration_configurationsummary_aspx.@__stringResource = this.ReadStringResource();
                string[] dependencies = new string[1];
                dependencies[0] = "~/Views/Configuration/ConfigurationSummary.aspx";
                global::ASP.views_configuration_configurationsummary_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_configuration_configurationsummary_aspx.@__initialized = true;
            }
        }

        /// <summary>
        /// Direct cast of the request's profile. If the configured profile object is not a
        /// DefaultProfile, the cast throws InvalidCastException when this property is read.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// Shortcut to the HttpApplication serving the current request, read from Context on each
        /// access.
        /// </summary>
        protected System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }
        
        /// <summary>
        /// Creates no child controls. After InitializeCulture, SetRenderMethodDelegate makes the
        /// page render through __Render__control1, so any change to the markup belongs in that
        /// method.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(views_configuration_configurationsummary_aspx @__ctrl) {
            this.InitializeCulture();
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control1));
        }

        /// <summary>
        /// Writes the page strictly in document order: literal HTML fragments alternate with
        /// values, so moving a Write call moves its text in the output. parameterContainer is not
        /// read.
        /// </summary>
        private void @__Render__control1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n<div style=\"margin:10px 0px 20px 0px;\">\r\n  <span>");
            
            #line 5 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
   __w.Write(@_.Congratulations); 

            
            #line default
            #line hidden
            __w.Write("</span> ");
            
            #line 5 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                                               __w.Write(@_.DeviceSuccessfullySetup); 

            
            #line default
            #line hidden
            // Closes the congratulations block and opens the settings summary wrapper, which the
            // final Write at the end of this method closes.
            __w.Write(" \r\n</div>\r\n\r\n<div>\r\n  <h2 style=\"padding-bottom:10px;\">");
            
            #line 8 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
   __w.Write(@_.SettingsSummary); 

            
            #line default
            #line hidden
            __w.Write("</h2>\r\n  <div class=\"summarysection\">\r\n    <h2>");
            
            #line 10 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
   __w.Write(@_.DeviceProperties); 

            
            #line default
            #line hidden
            __w.Write("</h2>\r\n    <div class=\"label\">");
            
            #line 11 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.Name); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 11 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                            // Device name and location come from the model and pass through
                            // HttpUtility.HtmlEncode. A name such as "A&B <1>" therefore shows as
                            // text instead of being parsed as markup.
                            __w.Write(HttpUtility.HtmlEncode(Model.DeviceName)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n    <div class=\"label\">");
            
            #line 12 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.Location); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 12 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                            __w.Write(HttpUtility.HtmlEncode(Model.DeviceLocation)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n  </div>\r\n\r\n  <div class=\"summarysection\">\r\n    <h2>");
            
            #line 15 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
   __w.Write(@_.Bandwidth); 

            
            #line default
            #line hidden
            __w.Write("</h2>\r\n    <div class=\"label\">");
            
            #line 16 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.Capacity); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 16 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                             // Joins each speed with its suffix. For example, UploadSpeedDisplay
                             // 10, suffix "Mbps", DownloadSpeedDisplay 50, suffix "Mbps" gives "10
                             // Mbps up, 50 Mbps down".
                             __w.Write(string.Format("{0} {1} up, {2} {3} down", Model.UploadSpeedDisplay, Model.UploadSpeedSuffix, Model.DownloadSpeedDisplay, Model.DownloadSpeedSuffix)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n    <div class=\"label\">");
            
            #line 17 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.BusinessHours); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 17 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                                // Each end of the business-hours range contributes TimeString and
                                // Period. For example, "8:00","AM" and "5:00","PM" produce "8:00
                                // AM - 5:00 PM". BusinessHoursStart and BusinessHoursEnd must both
                                // be non-null or this line throws.
                                __w.Write(string.Format("{0} {1} - {2} {3}", Model.BusinessHoursStart.TimeString, Model.BusinessHoursStart.Period, Model.BusinessHoursEnd.TimeString, Model.BusinessHoursEnd.Period)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n    <div class=\"label\">");
            
            #line 18 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.BandwidthBusinessHours); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 18 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                                      // The business-hours and off-hours bandwidth values are
                                      // written as their display strings with no separate suffix
                                      // argument. For example, "5 Mbps" and "20 Mbps" give "5 Mbps
                                      // up, 20 Mbps down".
                                      __w.Write(string.Format("{0} up, {1} down", Model.BusinessHoursUploadBandwidthDisplay, Model.BusinessHoursDownloadBandwidthDisplay)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n    <div class=\"label\">");
            
            #line 19 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
         __w.Write(@_.BandwidthOffHours); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 19 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                                       __w.Write(string.Format("{0} up, {1} down", Model.OffHoursUploadBandwidthDisplay, Model.OffHoursDownloadBandwidthDisplay)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n  </div>\r\n\r\n  <div class=\"summarysection\">\r\n    <h2>");
            
            #line 22 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
   __w.Write(@_.Folders); 

            
            #line default
            #line hidden
            __w.Write("</h2>\r\n    ");
            
            #line 23 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
     // One label/value pair per sync folder, with the cloud folder as the label and the local path
     // as the value. An empty SyncFolders leaves just the Folders heading, and a null one throws
     // NullReferenceException.
     foreach (var syncFolder in Model.SyncFolders) { 

            
            #line default
            #line hidden
            __w.Write("\r\n        <div class=\"label\">");
            
            #line 24 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
               // Both folder names are HTML-encoded like the device fields, so path characters
               // such as & or < are shown literally.
               __w.Write(HttpUtility.HtmlEncode(syncFolder.CloudFolder)); 

            
            #line default
            #line hidden
            __w.Write("</div><div>");
            
            #line 24 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
                                          __w.Write(HttpUtility.HtmlEncode(syncFolder.LocalFolder)); 

            
            #line default
            #line hidden
            __w.Write("</div>\r\n    ");
            
            #line 25 "C:\Dev\Sites50\Web\Views\Configuration\ConfigurationSummary.aspx"
     } 

            
            #line default
            #line hidden
            // Closes the folders section and the summary wrapper opened earlier in this method.
            __w.Write("\r\n  </div>\r\n</div>");
        }
        
        /// <summary>
        /// The order matters. The base setup runs first, then the shared string resource is
        /// attached before __BuildControlTree installs the render delegate, and the file
        /// dependencies are added last from the static field the constructor filled.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(global::ASP.views_configuration_configurationsummary_aspx.@__stringResource, 0);
            @__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_configuration_configurationsummary_aspx.@__fileDependencies);
        }
        
        /// <summary>
        /// Returns a fixed constant for this page type instead of computing one at run time.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            return -1634411751;
        }
        
        /// <summary>
        /// IHttpHandler entry point. All request work, including FrameworkInitialize and rendering,
        /// runs inside the base ProcessRequest.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public virtual void ProcessRequest(HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}

#pragma warning restore 1591
