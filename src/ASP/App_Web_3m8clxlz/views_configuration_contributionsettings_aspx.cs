/*
 * Renders the contribution settings view as three content sections for the Site.Master master
 * page: "Title", "AdditionalHead" and "MainContent". FrameworkInitialize points the page at the
 * shared string resource, then builds the control tree. Building the tree sets the master page,
 * initializes the culture and registers one template per section. Each template's build method
 * attaches a render delegate. That delegate writes static markup, either inline or as slices of
 * the string resource, interleaved with values from the ContributionViewModel. The three static
 * fields are filled by the first constructor call and reused by every later instance.
 */
using System;
using System.Web.Mvc.Html;
using Velvarel.Node.Web.Utility;

namespace ASP {
    
    
    /// <summary>
    ///views_configuration_contributionsettings_aspx 的帮助器类
    ///</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_configuration_contributionsettings_aspx : global::System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.ContributionViewModel>, global::System.Web.SessionState.IRequiresSessionState, global::System.Web.IHttpHandler {
        
        /// <summary>
        /// Set to true once the first instance has loaded the two shared statics below. Later
        /// constructors skip the loading.
        /// </summary>
        private static bool @__initialized;
        
        /// <summary>
        /// Holds the page's string resource, read once. FrameworkInitialize hands it to
        /// SetStringResourcePointer, and WriteUTF8ResourceString copies slices out of it.
        /// </summary>
        private static object @__stringResource;
        
        /// <summary>
        /// Holds the wrapped dependency list for the .aspx file and Site.Master.
        /// FrameworkInitialize attaches it to each instance.
        /// </summary>
        private static object @__fileDependencies;

        /// <summary>
        /// Sets the virtual path before the one-time load, because ReadStringResource and
        /// GetWrappedFileDependencies run on this instance. Only the first instance, while
        /// __initialized is false, fills the two static fields.
        /// </summary>
        public views_configuration_contributionsettings_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Configuration/ContributionSettings.aspx";
            if ((global::ASP.views_configuration_contributionsettings_aspx.@__initialized == false)) {
                global::ASP.views_configuration_contributionsettings_aspx.@__stringResource = this.ReadStringResource();
                global::ASP.views_configuration_contributionsettings_aspx.@__fileDependencies = this.GetWrappedFileDependencies(new string[] {
                        "~/Views/Configuration/ContributionSettings.aspx",
                        "~/Views/Shared/Site.Master"});
                global::ASP.views_configuration_contributionsettings_aspx.@__initialized = true;
            }
        }

        /// <summary>
        /// Casts the context's profile to DefaultProfile on every read. Nothing is cached.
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

        #region 生成的页面代码
		#pragma warning disable 1591

        /// <summary>
        /// Serves as the build method for the "Title" template. It does not write output itself. It
        /// attaches __RenderContent1 so the container writes the title when it renders.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void @__BuildControlContent1(global::System.Web.UI.Control @__ctrl) {

#line 3 "..\..\Configuration\ContributionSettings.aspx"
__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__RenderContent1));

#line default
#line hidden
        }
        
        /// <summary>
        /// Writes the page title as PageTitle_Index, then " - ", then Contribution. Both values are
        /// read from _ at render time.
        /// </summary>
        private void __RenderContent1(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    ");

#line 4 "..\..\Configuration\ContributionSettings.aspx"
                           @__w.Write(Velvarel.Node.Web.Resources._.PageTitle_Index);

#line default
#line hidden
            @__w.Write(" - ");

#line 4 "..\..\Configuration\ContributionSettings.aspx"
                                                                          @__w.Write(Velvarel.Node.Web.Resources._.Contribution);

#line default
#line hidden
            @__w.Write("\r\n");

#line 5 "..\..\Configuration\ContributionSettings.aspx"
}
        
        /// <summary>
        /// Serves as the build method for the "AdditionalHead" template and routes rendering of
        /// that container to __RenderContent3.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void @__BuildControlContent3(global::System.Web.UI.Control @__ctrl) {

#line 8 "..\..\Configuration\ContributionSettings.aspx"
__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__RenderContent3));

#line default
#line hidden
        }
        
        /// <summary>
        /// Writes the head section: two stylesheet links followed by an inline script. Model values
        /// are spliced into the script as variable initializers. The script ends with a script tag
        /// for contribution.include.js.
        /// </summary>
        private void __RenderContent3(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n<link rel=\"Stylesheet\" type=\"text/css\" href=\"/Content/js/dynatree/skin/ui.dynatre" +
                    "e.css\" />\r\n<link rel=\"Stylesheet\" type=\"text/css\" href=\"/Content/css/folders.cs" +
                    "s?v=");

#line 10 "..\..\Configuration\ContributionSettings.aspx"
                                                // CssAndJsVersion becomes the v= query value on
                                                // folders.css. The same value is appended to
                                                // contribution.include.js further down.
                                                @__w.Write(Model.CssAndJsVersion);

#line default
#line hidden
            // Copies 303 bytes of the string resource starting at offset 13060. The later slices
            // follow on end to end: 13060+303=13363, 13363+1470=14833, 14833+271=15104,
            // 15104+485=15589, 15589+2341=17930 and 17930+481=18411. The resource is therefore
            // consumed in order, and changing one slice's length shifts every offset after it.
            this.WriteUTF8ResourceString(@__w, 13060, 303, true);
            
            #line 34 "..\..\Configuration\ContributionSettings.aspx"
                                                                    // ButtonLabel is written inside a quoted script
                                                                    // string. The literal that follows closes it with
                                                                    // "';". The same label appears on the submit button
                                                                    // in MainContent.
                                                                    @__w.Write(Model.ButtonLabel);

#line default
#line hidden
            @__w.Write("\';\r\n    var contributionAmountButtonText = \'");

#line 35 "..\..\Configuration\ContributionSettings.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.ConfigureContributionAmount);

#line default
#line hidden
            @__w.Write("\';\r\n    var isContributionFolderRequired = ");

#line 36 "..\..\Configuration\ContributionSettings.aspx"
                                              // The two "required" flags and IsOobe pass through
                                              // Html.SerializeToJS before being assigned.
                                              // CommittedStorageQuota is written directly as the
                                              // right-hand side of its assignment.
                                              @__w.Write(Html.SerializeToJS(Model.IsContributionFolderRequired));

#line default
#line hidden
            @__w.Write(";\r\n    var isContributionPledgeRequired = ");

#line 37 "..\..\Configuration\ContributionSettings.aspx"
                                              @__w.Write(Html.SerializeToJS(Model.IsContributionPledgeRequired));

#line default
#line hidden
            @__w.Write(";\r\n    var committedStorageQuota = ");

#line 38 "..\..\Configuration\ContributionSettings.aspx"
                                           @__w.Write(Model.CommittedStorageQuota);

#line default
#line hidden
            @__w.Write(";\r\n    var isOobe = ");

#line 39 "..\..\Configuration\ContributionSettings.aspx"
                              @__w.Write(Html.SerializeToJS(Model.IsOobe));

#line default
#line hidden
            @__w.Write(";\r\n\r\n    $(document).ready(function () {\r\n        bindIsDirtyToFormElements();\r\n   " +
                    " ");

#line 45 "..\..\Configuration\ContributionSettings.aspx"
           // Outside first-run mode (IsOobe false), the ready handler gets an extra check. It
           // disables submitButtonId when neither the folder nor the pledge is required. When
           // IsOobe is true, that check is left out of the page entirely.
           if (!Model.IsOobe)
            { 

#line default
#line hidden
            @__w.Write("\r\n        if (!isContributionFolderRequired && !isContributionPledgeRequired) {\r\n" +
                    "            disableButton(submitButtonId);\r\n        }\r\n    ");

#line 51 "..\..\Configuration\ContributionSettings.aspx"
            }

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 13363, 1470, true);
            
            #line 77 "..\..\Configuration\ContributionSettings.aspx"
                                                                                                                                                                              @__w.Write(Velvarel.Node.Web.Resources._.ValidatorMessage_NoDecimals);

#line default
#line hidden
            // The notASyncFolder rule passes only when jQuery.inArray returns -1, that is, when
            // the value is not among the supplied set.
            @__w.Write("\');\r\n\r\n        $.validator.addMethod(\"notASyncFolder\", function (value, element, set) {\r\n" +
                    "            return jQuery.inArray(value, set) === -1;\r\n        }, \'");
            
            #line 87 "..\..\Configuration\ContributionSettings.aspx"
                                                            @__w.Write(Velvarel.Node.Web.Resources._.ValidatorMessage_NoSyncOverlap);

#line default
#line hidden
            @__w.Write("\');\r\n\r\n        var syncFolders = [];\r\n        ");

#line 89 "..\..\Configuration\ContributionSettings.aspx"
         // Emits one syncFolders.push call per path, only when sync is enabled. If sync is
         // disabled or SyncFolderPaths is empty, the script's array stays empty.
         if (Model.IsSyncEnabled) 
        { 
            foreach (var syncFolder in Model.SyncFolderPaths)
            {

#line default
#line hidden
            @__w.Write("\r\n                syncFolders.push(");

#line 92 "..\..\Configuration\ContributionSettings.aspx"
                                          // Each path goes through Html.SerializeToJS before
                                          // becoming the push argument.
                                          @__w.Write(Html.SerializeToJS(syncFolder));

#line default
#line hidden
            @__w.Write(");\r\n        ");

#line 93 "..\..\Configuration\ContributionSettings.aspx"
            }
        }

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 14833, 271, true);
            
            #line 117 "..\..\Configuration\ContributionSettings.aspx"
                                                                       @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_Processing);

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 15104, 485, true);
            
            #line 146 "..\..\Configuration\ContributionSettings.aspx"
                                       @__w.Write(Velvarel.Node.Web.Resources._.Ok);

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 15589, 2341, true);
            
            #line 159 "..\..\Configuration\ContributionSettings.aspx"
                                                                                        @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_PortTestSuccess);

#line default
#line hidden
            @__w.Write("\';\r\n                    $(\"#portTestSuccess\").show();\r\n                }\r\n " +
                    "               else {\r\n                    $(\"#portTestMessage\").addClass" +
                    "(\"error\");\r\n                    portTestMessage = \'");

#line 163 "..\..\Configuration\ContributionSettings.aspx"
                                          @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_PortTestFailure);

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 17930, 481, true);
            
            #line 168 "..\..\Configuration\ContributionSettings.aspx"
                                // The enum members are cast to int, so the script's response
                                // comparisons use their numeric values. Success, Internal and
                                // Error each get their own branch.
                                @__w.Write((int)Velvarel.Node.Web.Models.PortConfigurationResponse.Success);

#line default
#line hidden
            @__w.Write(") {\r\n                    $(\'#createPortMappingMessage\').html(\'");

#line 169 "..\..\Configuration\ContributionSettings.aspx"
                                                                   // On Success, the script fills the mapping message
                                                                   // with the configured instructions and switches the
                                                                   // header to the configured legend. It does not show
                                                                   // #portSteps.
                                                                   @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Port_Configured_Instructions);

#line default
#line hidden
            @__w.Write("\');\r\n                    $(\'#contributionPortHeader\').html(\'");

#line 170 "..\..\Configuration\ContributionSettings.aspx"
                                                 @__w.Write(Velvarel.Node.Web.Resources._.ContributionPortConfiguredLegend);

#line default
#line hidden
            @__w.Write("\');\r\n                }\r\n                else if (response == ");

#line 172 "..\..\Configuration\ContributionSettings.aspx"
                  @__w.Write((int)Velvarel.Node.Web.Models.PortConfigurationResponse.Internal);

#line default
#line hidden
            @__w.Write(") {\r\n                    $(\'#createPortMappingMessage\').html(\'");

#line 173 "..\..\Configuration\ContributionSettings.aspx"
                                                                   // On Internal, PortForwardUrlLink is formatted into
                                                                   // the internal-network instructions. The header gets
                                                                   // the plain port legend and #portSteps is shown.
                                                                   @__w.Write(string.Format(Velvarel.Node.Web.Resources._.Contribution_Port_Internal_Network_Instructions,Model.PortForwardUrlLink));

#line default
#line hidden
            @__w.Write("\');\r\n                    $(\'#contributionPortHeader\').html(\'");

#line 174 "..\..\Configuration\ContributionSettings.aspx"
                                                 @__w.Write(Velvarel.Node.Web.Resources._.ContributionPortLegend);

#line default
#line hidden
            @__w.Write("\');\r\n                    $(\"#portSteps\").show();\r\n                }\r\n       " +
                    "         else if (response == ");

#line 178 "..\..\Configuration\ContributionSettings.aspx"
                        @__w.Write((int)Velvarel.Node.Web.Models.PortConfigurationResponse.Error);

#line default
#line hidden
            @__w.Write(") {\r\n                    $(\'#createPortMappingMessage\').html(\'");

#line 179 "..\..\Configuration\ContributionSettings.aspx"
                                                                   // On Error, the script gets the same header and
                                                                   // steps handling as Internal but uses the "required"
                                                                   // instructions.
                                                                   @__w.Write(string.Format(Velvarel.Node.Web.Resources._.Contribution_Port_Required_Instructions,Model.PortForwardUrlLink));

#line default
#line hidden
            @__w.Write("\');\r\n                    $(\'#contributionPortHeader\').html(\'");

#line 180 "..\..\Configuration\ContributionSettings.aspx"
                                                 @__w.Write(Velvarel.Node.Web.Resources._.ContributionPortLegend);

#line default
#line hidden
            @__w.Write("\');\r\n                    $(\"#portSteps\").show();\r\n                }\r\n       " +
                    "     },\r\n            error: function (xhr, textStatus, error) {\r\n               " +
                    " $(\"#contributionPortSection\").unblock();\r\n                $(\'#createPortMappi" +
                    "ngMessage\').html(\'");

#line 186 "..\..\Configuration\ContributionSettings.aspx"
                               // Inside the request's error callback, the section is unblocked and
                               // then given the same text as the Error branch. A failed request
                               // therefore looks the same to the user as an Error response.
                               @__w.Write(string.Format(Velvarel.Node.Web.Resources._.Contribution_Port_Required_Instructions,Model.PortForwardUrlLink));

#line default
#line hidden
            @__w.Write("\');\r\n                $(\'#contributionPortHeader\').html(\'");

#line 187 "..\..\Configuration\ContributionSettings.aspx"
                                             @__w.Write(Velvarel.Node.Web.Resources._.ContributionPortLegend);

#line default
#line hidden
            @__w.Write("\');\r\n                $(\"#portSteps\").show();\r\n            }\r\n        });\r\n " +
                    "  }\r\n</script>\r\n\r\n    <script type=\"text/javascript\" src=\"/Content/js/contr" +
                    "ibution.include.js?v=");

#line 194 "..\..\Configuration\ContributionSettings.aspx"
                                                                                           @__w.Write(Model.CssAndJsVersion);

#line default
#line hidden
            @__w.Write("\"></script>\r\n");

#line 195 "..\..\Configuration\ContributionSettings.aspx"
}
        
        /// <summary>
        /// Serves as the build method for the "MainContent" template and routes rendering to
        /// __RenderContent2.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void @__BuildControlContent2(global::System.Web.UI.Control @__ctrl) {

#line 200 "..\..\Configuration\ContributionSettings.aspx"
__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__RenderContent2));

#line default
#line hidden
        }
        
        /// <summary>
        /// Writes the file explorer container and the form that posts to
        /// /Configuration/PostContributionSettings. The form holds either a disabled notice or the
        /// full controls, then hidden fields, the FooterStats partial and the submit button.
        /// </summary>
        private void __RenderContent2(global::System.Web.UI.HtmlTextWriter @__w, global::System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n<div id=\"fileExplorer\"></div>\r\n\r\n<form id=\"contributionForm\" action=\"/Confi" +
                    "guration/PostContributionSettings\" method=\"post\">\r\n    \r\n    <div class=\"cont" +
                    "entWrapper\" id=\"contribution\">\r\n        <h2>");

#line 206 "..\..\Configuration\ContributionSettings.aspx"
                    @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Title);

#line default
#line hidden
            @__w.Write("</h2>\r\n        ");

#line 207 "..\..\Configuration\ContributionSettings.aspx"
         // When contribution is disabled, only a heading is written. The heading contains
         // ContributionIsDisabled with a link to /Configuration/General as its format argument.
         // The folder, storage and port controls are skipped.
         if (!Model.IsContribEnabled)
        { 

#line default
#line hidden
            @__w.Write("\r\n                <h4>");

#line 209 "..\..\Configuration\ContributionSettings.aspx"
               @__w.Write(string.Format(Velvarel.Node.Web.Resources._.ContributionIsDisabled,String.Format("<a href=\"/Configuration/General\">{0}</a>", Velvarel.Node.Web.Resources._.General)));

#line default
#line hidden
            @__w.Write("</h4>\r\n        ");

#line 210 "..\..\Configuration\ContributionSettings.aspx"
        }
        else
        { 

#line default
#line hidden
            @__w.Write("\r\n                <div id=\"contribControls\">\r\n                    <div id=\"contribu" +
                    "tionSettings\" style=\"height:100%;\">\r\n                        <fieldset class=\"li" +
                    "ghtBlueFieldset\">\r\n                            <p>");

#line 215 "..\..\Configuration\ContributionSettings.aspx"
                          @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Intro);

#line default
#line hidden
            @__w.Write("</p>\r\n                            <p>\r\n                                ");

#line 216 "..\..\Configuration\ContributionSettings.aspx"
                           @__w.Write(Velvarel.Node.Web.Resources._.SelectContributionFolderDescription);

#line default
#line hidden
            @__w.Write("<br /><br />\r\n                                <label>");

#line 217 "..\..\Configuration\ContributionSettings.aspx"
                                 @__w.Write(Velvarel.Node.Web.Resources._.ContributionFolderLocation);

#line default
#line hidden
            @__w.Write(":</label> ");

#line 217 "..\..\Configuration\ContributionSettings.aspx"
                                                                                                       // The folder path box gets the id localFolder and
                                                                                                       // the class readonly. These are the values page
                                                                                                       // script can use to find it.
                                                                                                       @__w.Write(Html.TextBoxFor(m => m.ContributionPath, new { id = "localFolder", @class = "readonly", size = "50" }));

#line default
#line hidden
            @__w.Write("\r\n                                <span class=\"requiredElement\">*</span>\r\n  " +
                    "                              <button id=\"browseLocalFolder\" type=\"button\" cl" +
                    "ass=\"button\">");

#line 219 "..\..\Configuration\ContributionSettings.aspx"
                                                                                     @__w.Write(Velvarel.Node.Web.Resources._.Browse);

#line default
#line hidden
            @__w.Write("</button>\r\n                            </p>\r\n                            <label>" +
                    "");

#line 221 "..\..\Configuration\ContributionSettings.aspx"
                             @__w.Write(Velvarel.Node.Web.Resources._.AmountOfExcessStorage);

#line default
#line hidden
            @__w.Write(":</label> <span id=\"excessStorage\">");

#line 221 "..\..\Configuration\ContributionSettings.aspx"
                                                                                       // ExcessStorageAmount is written twice: once as
                                                                                       // visible text followed by "GB", and once as a
                                                                                       // hidden field, so the value is posted with the
                                                                                       // form.
                                                                                       @__w.Write(Model.ExcessStorageAmount);

#line default
#line hidden
            @__w.Write("</span>GB ");

#line 221 "..\..\Configuration\ContributionSettings.aspx"
                                                                                                                              @__w.Write(Html.HiddenFor(m => m.ExcessStorageAmount));

#line default
#line hidden
            @__w.Write("<br /><br />\r\n                        </fieldset>\r\n\r\n                        <h2 id=\"" +
                    "contributionPortHeader\">");

#line 224 "..\..\Configuration\ContributionSettings.aspx"
                                                  // The port header starts with the initializing text.
                                                  // The script's response and error handlers later
                                                  // replace it by id.
                                                  @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_InitializingPortHeader);

#line default
#line hidden
            @__w.Write("</h2>\r\n                        <fieldset id=\"contributionPortSection\" class=\"l" +
                    "ightBlueFieldset\">\r\n                            <p>");

#line 226 "..\..\Configuration\ContributionSettings.aspx"
                          @__w.Write(Velvarel.Node.Web.Resources._.DeviceCommunicationMessage);

#line default
#line hidden
            // #createPortMappingMessage starts empty and #portSteps starts hidden. Both are
            // changed only by the port script's handlers.
            @__w.Write("\r\n                            <span id=\"createPortMappingMessage\"></span>\r\n" +
                    "                            </p>\r\n                            <ul id=\"portSteps" +
                    "\" style=\"display:none\">\r\n                                <li><label>");

#line 229 "..\..\Configuration\ContributionSettings.aspx"
                                     @__w.Write(Velvarel.Node.Web.Resources._.Step1);

#line default
#line hidden
            @__w.Write(":</label> ");

#line 229 "..\..\Configuration\ContributionSettings.aspx"
                                                         @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Step1);

#line default
#line hidden
            @__w.Write(" <label>");

#line 229 "..\..\Configuration\ContributionSettings.aspx"
                                                                                           @__w.Write(Velvarel.Node.Web.Resources._.Port);

#line default
#line hidden
            @__w.Write(":</label>\r\n                                ");

#line 230 "..\..\Configuration\ContributionSettings.aspx"
                           // Renders the port input with type "number" and size 6 through
                           // TextBoxFor, so it binds to Model.Port.
                           @__w.Write(Html.TextBoxFor(m => m.Port, new { type="number", size=6 }));

#line default
#line hidden
            @__w.Write(" <span class=\"requiredElement\">*</span></li>\r\n                                <l" +
                    "i><label>");

#line 231 "..\..\Configuration\ContributionSettings.aspx"
                     @__w.Write(Velvarel.Node.Web.Resources._.Step2);

#line default
#line hidden
            @__w.Write(":</label> ");

#line 231 "..\..\Configuration\ContributionSettings.aspx"
                                               @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Step2);

#line default
#line hidden
            @__w.Write("</li>\r\n                                <li><label>");

#line 232 "..\..\Configuration\ContributionSettings.aspx"
                     @__w.Write(Velvarel.Node.Web.Resources._.Step3);

#line default
#line hidden
            @__w.Write(":</label>\r\n                                ");

#line 233 "..\..\Configuration\ContributionSettings.aspx"
                           @__w.Write(Velvarel.Node.Web.Resources._.Contribution_Step3);

#line default
#line hidden
            @__w.Write("\r\n                                </li>\r\n                            </ul>\r" +
                    "\n                            <div align=\"center\"><input type=\"button\" id=\"test" +
                    "PortButton\" class=\"button\" value=\"");

#line 236 "..\..\Configuration\ContributionSettings.aspx"
                                                                                                                           @__w.Write(Velvarel.Node.Web.Resources._.Test);

#line default
#line hidden
            // This slice is written only in the enabled branch. The brace after it closes that
            // else block.
            this.WriteUTF8ResourceString(@__w, 18411, 523, true);
            
            #line 243 "..\..\Configuration\ContributionSettings.aspx"
            }

#line default
#line hidden
            @__w.Write("\r\n    </div>\r\n    <!--End right shifted box.-->\r\n\r\n    ");

#line 246 "..\..\Configuration\ContributionSettings.aspx"
    // These two hidden fields sit outside the enabled/disabled branch, so both flags are posted in
    // either case.
    @__w.Write(Html.HiddenFor(m => m.IsContributionFolderRequired));

#line default
#line hidden
            @__w.Write("\r\n    ");

#line 247 "..\..\Configuration\ContributionSettings.aspx"
    @__w.Write(Html.HiddenFor(m => m.IsContributionPledgeRequired));

#line default
#line hidden
            @__w.Write("\r\n\r\n    <div id=\"footerStats\">\r\n        ");

#line 249 "..\..\Configuration\ContributionSettings.aspx"
        // Renders FooterStats inside the form's footer div, so its hidden fields are posted with
        // this form. That partial is typed on MasterViewModel, so the model passed here has to be
        // usable as one.
        Html.RenderPartial("FooterStats", Model);

#line default
#line hidden
            @__w.Write("\r\n        <div id=\"footerRight\">\r\n            <!--This will be a Submit button" +
                    " for the form-->\r\n            <input id=\"contributionSubmitButton\" class=\"butt" +
                    "on\" type=\"submit\" value=\"");

#line 251 "..\..\Configuration\ContributionSettings.aspx"
                                                                                                            @__w.Write(Model.ButtonLabel);

#line default
#line hidden
            @__w.Write("\"/>\r\n        </div>\r\n    </div>\r\n<!--End form-->\r\n</form>\r\n\r\n\r\n");

#line 255 "..\..\Configuration\ContributionSettings.aspx"
}
        
        /// <summary>
        /// Sets an empty Title, selects Site.Master and calls InitializeCulture before the
        /// templates are registered. The "Title", "AdditionalHead" and "MainContent" names must
        /// match content placeholders in the master page. The literal controls hold the whitespace
        /// found between the content blocks.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void __BuildControlTree(views_configuration_contributionsettings_aspx @__ctrl) {

#line 2 "..\..\Configuration\ContributionSettings.aspx"
 @__ctrl.Title = ""; 
    
#line default
#line hidden

#line 7 "..\..\Configuration\ContributionSettings.aspx"
 @__ctrl.MasterPageFile = "~/Views/Shared/Site.Master"; 
#line default
#line hidden
            
            #line 1 "..\..\Configuration\ContributionSettings.aspx"
this.InitializeCulture();
      
    
#line default
#line hidden

#line 3 "..\..\Configuration\ContributionSettings.aspx"
this.AddContentTemplate("Title", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControlContent1)));
                this.AddContentTemplate("AdditionalHead", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControlContent3)));
                this.AddContentTemplate("MainContent", new global::System.Web.UI.CompiledTemplateBuilder(new global::System.Web.UI.BuildTemplateMethod(this.@__BuildControlContent2)));

#line default
#line hidden
            global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));

#line 1 "..\..\Configuration\ContributionSettings.aspx"
@__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));

#line default
#line hidden

#line 199 "..\..\Configuration\ContributionSettings.aspx"
 @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));

#line default
#line hidden
            
            #line 256 "..\..\Configuration\ContributionSettings.aspx"
 @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));

#line default
#line hidden
        }
        
        /// <summary>
        /// The resource pointer must be set before the tree is built, because the render methods
        /// copy slices from it. The wrapped dependencies are then added to this instance.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            base.SetStringResourcePointer(global::ASP.views_configuration_contributionsettings_aspx.@__stringResource, 0);
            this.__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_configuration_contributionsettings_aspx.@__fileDependencies);
        }
        
        /// <summary>
        /// Returns a fixed value for this page type.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            return 1417206523;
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
