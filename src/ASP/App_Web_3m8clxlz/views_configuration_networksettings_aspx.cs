/*
 * Renders the bandwidth settings form for a BandwidthViewModel inside the Site.Master layout,
 * filling its Title, AdditionalHead and MainContent regions. The first instance loads the page's
 * string resource and file dependencies into static fields, and every later instance reuses them.
 * FrameworkInitialize points the page at that resource, then builds the control tree, which
 * registers one compiled template per region. Each template's build method only sets a render
 * delegate, and those render methods write fixed markup mixed with localized resource strings,
 * model values and form helpers.
 */
namespace ASP {
    using System;
    using System.Web.Mvc;
    using System.Web.Mvc.Html;
    using Velvarel.Node.Web.Models;
    using Resources = Velvarel.Node.Web.Resources._;
    
    
    public class views_configuration_networksettings_aspx : System.Web.Mvc.ViewPage<BandwidthViewModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        
        /// <summary>
        /// Set once the static string resource and dependencies are loaded, so later constructions
        /// skip that work.
        /// </summary>
        private static bool @__initialized;
        
        /// <summary>
        /// Holds the page's string resource; WriteUTF8ResourceString writes slices of it by offset
        /// and length once SetStringResourcePointer has pointed the page at it.
        /// </summary>
        private static object @__stringResource;
        
        private static object @__fileDependencies;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_configuration_networksettings_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Configuration/NetworkSettings.aspx";
            if ((global::ASP.views_configuration_networksettings_aspx.@__initialized == false)) {
                global::ASP.views_configuration_networksettings_aspx.@__stringResource = this.ReadStringResource();
                // The view and its master page are both listed, so the page depends on either
                // file.
                string[] dependencies = new string[2];
                dependencies[0] = "~/Views/Configuration/NetworkSettings.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                global::ASP.views_configuration_networksettings_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_configuration_networksettings_aspx.@__initialized = true;
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTitle(System.Web.UI.Control @__ctrl) {
            // The template adds no child controls: it sets a render delegate, so the region's
            // output comes straight from __RenderTitle.
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderTitle));
        }
        
        private void @__RenderTitle(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // Writes the title as "PageTitle_Index - Bandwidth" in the localized strings, wrapped
            // in line breaks.
            @__w.Write("\r\n   ");
            @__w.Write(Resources.PageTitle_Index);
            @__w.Write(" - ");
            @__w.Write(Resources.Bandwidth);
            @__w.Write("\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlAddlHead(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderAddlHead));
        }
        
        private void @__RenderAddlHead(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // Writes resource bytes 0 to 399, then the localized processing message, then 700
            // bytes from offset 400; the last argument marks each slice as ASCII only.
            this.WriteUTF8ResourceString(@__w, 0, 400, true);
            @__w.Write(Resources.UIMessage_Processing);
            this.WriteUTF8ResourceString(@__w, 400, 700, true);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlContent1(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderContent1));
        }
        
        private void @__RenderContent1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // Starts at offset 1100, right after the head's 400 + 700 bytes, so MainContent's two
            // slices cover bytes 1100 to 1499 and 1500 to 1799.
            this.WriteUTF8ResourceString(@__w, 1100, 400, true);
            @__w.Write(Resources.Bandwidth);
            this.WriteUTF8ResourceString(@__w, 1500, 300, true);
            @__w.Write(Resources.NetworkDownloadSpeed);
            @__w.Write("</th>\r\n                    <th>");
            @__w.Write(Resources.NetworkUploadSpeed);
            @__w.Write("</th>\r\n                </tr>\r\n                <tr>\r\n                    <td class=\"formLabel\"><label>");
            @__w.Write(Resources.BandwidthBusinessHours);
            @__w.Write(":</label></td>\r\n                    <td class=\"formField\">");
            // Each percentage box is bound to its model property and carries min 0, max 100 and
            // the classes "required number" for client-side checks; the model's matching display
            // string follows in parentheses.
            @__w.Write(Html.TextBoxFor(m => m.BusinessHoursDownloadBandwidthPercentage, new { size = 4, @class = "required number", min = 0, max = 100 }));
            @__w.Write(" % (");
            @__w.Write(Model.BusinessHoursDownloadBandwidthDisplay);
            @__w.Write(")</td>\r\n                    <td class=\"formField\">");
            @__w.Write(Html.TextBoxFor(m => m.BusinessHoursUploadBandwidthPercentage, new { size = 4, @class = "required number", min = 0, max = 100 }));
            @__w.Write(" % (");
            @__w.Write(Model.BusinessHoursUploadBandwidthDisplay);
            @__w.Write(")</td>\r\n                </tr>\r\n                <tr>\r\n                    <td class=\"formLabel\"><label>");
            @__w.Write(Resources.BandwidthOffHours);
            @__w.Write(":</label></td>\r\n                    <td class=\"formField\">");
            @__w.Write(Html.TextBoxFor(m => m.OffHoursDownloadBandwidthPercentage, new { size = 4, @class = "required number", min = 0, max = 100 }));
            @__w.Write(" % (");
            @__w.Write(Model.OffHoursDownloadBandwidthDisplay);
            @__w.Write(")</td>\r\n                    <td class=\"formField\">");
            @__w.Write(Html.TextBoxFor(m => m.OffHoursUploadBandwidthPercentage, new { size = 4, @class = "required number", min = 0, max = 100 }));
            @__w.Write(" % (");
            @__w.Write(Model.OffHoursUploadBandwidthDisplay);
            @__w.Write(")</td>\r\n                </tr>\r\n            </table>\r\n        </fieldset>\r\n");
            // The pledge section is written only when both flags are true; otherwise the form has
            // no CommittedStorageQuota box.
            if (Model.IsContribEnabled && Model.CanContribute) {
                @__w.Write("\r\n        <h2>");
                @__w.Write(Resources.PledgedContribution);
                @__w.Write("</h2>\r\n        <fieldset class=\"lightBlueFieldset\">\r\n            <label>");
                @__w.Write(Resources.AmountOfStorageDeviceContributes);
                @__w.Write(":</label> ");
                // Limits come from the model's minimum and maximum contribution amounts, "digits"
                // allows only whole numbers, and the title carries an error message taken from
                // Resources.Resources rather than the aliased resource class.
                @__w.Write(Html.TextBoxFor(m => m.CommittedStorageQuota, new { size = 6, @class = "required digits", min = Model.MinimumContributionAmount, max = Model.MaximumContributionAmount, title = Velvarel.Node.Web.Resources.Resources.UIMessage_BandwidthPageMaxContributionErrorMessage }));
                @__w.Write(" GB <span class=\"requiredElement\">*</span> (");
                @__w.Write(Resources.MaximumContributionAllowed);
                @__w.Write(": ");
                @__w.Write(Model.MaximumContributionAmount);
                @__w.Write("GB)\r\n        </fieldset>\r\n");
            }
            @__w.Write("    </div>\r\n\r\n    ");
            // A hidden field, so PledgeTickInterval is posted back with the form.
            @__w.Write(Html.HiddenFor(m => m.PledgeTickInterval));
            @__w.Write("\r\n\r\n    <div id=\"footerStats\">\r\n        ");
            // The FooterStats partial receives the same model as this view.
            Html.RenderPartial("FooterStats", Model);
            @__w.Write("\r\n        <div id=\"footerRight\">\r\n            <input id=\"networkSubmitButton\" class=\"button\" type=\"submit\" value=\"");
            @__w.Write(Model.ButtonLabel);
            @__w.Write("\"/>\r\n        </div>\r\n    </div>\r\n</form>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(global::ASP.views_configuration_networksettings_aspx @__ctrl) {
            // The master page file is set before the content templates are registered.
            @__ctrl.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            // Each template name has to match a content placeholder id in Site.Master for its
            // output to appear.
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlTitle)));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlAddlHead)));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlContent1)));
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            // Must run before rendering, because every WriteUTF8ResourceString call reads from the
            // resource loaded in the constructor.
            this.SetStringResourcePointer(global::ASP.views_configuration_networksettings_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_configuration_networksettings_aspx.@__fileDependencies);
        }
    }
}
