/*
 * Renders the home dashboard for a HomeViewModel inside the site master page, filling the Title,
 * AdditionalHead and MainContent placeholders. The head region emits script that depends on the
 * model and ViewData: an isOobe flag, a configuration-summary dialog when setup has just
 * succeeded, a timer toggle, and an ajax save-and-restart handler outside first-run mode. The main
 * region shows either a five-step first-run checklist driven by CompletedStep or a status box with
 * uptime and refresh controls. It then adds the sync folder table and, after a successful setup,
 * the configuration summary partial. The first construction fills the static resource and
 * dependency fields, and FrameworkInitialize points the page at the resource before building the
 * tree.
 */
#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Diagnostics;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using System.Web.Routing;
    using System.Configuration;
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
    /// Strongly typed view: Model is a HomeViewModel. ViewData must carry a bool under
    /// "SuccessfullyConfigured", which both the head script and the main region read.
    /// </summary>
    [System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_home_index_aspx : System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.HomeViewModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        /// <summary>
        /// Shared by all instances. The first constructor call sets it to true after filling the
        /// two fields below.
        /// </summary>
        private static bool @__initialized;
        
        /// <summary>
        /// The string resource that the WriteUTF8ResourceString calls read slices from.
        /// </summary>
        private static object @__stringResource;
        
        /// <summary>
        /// The wrapped dependency list, added to each instance in FrameworkInitialize.
        /// </summary>
        private static object @__fileDependencies;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_home_index_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Home/Index.aspx";
            // Only the first construction reads the resource and builds the dependency list. Later
            // instances reuse the statics.
            if ((global::ASP.views_home_index_aspx.@__initialized == false)) {
                global::ASP.views_home_index_aspx.@__stringResource = this.ReadStringResource();
                string[] dependencies;
                dependencies = new string[2];
                // The view and the master page it is placed in are the two files listed as
                // dependencies.
                dependencies[0] = "~/Views/Home/Index.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                global::ASP.views_home_index_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_home_index_aspx.@__initialized = true;
            }
        }
        
        /// <summary>
        /// Direct cast of the context profile. A profile of another type makes this getter throw
        /// InvalidCastException.
        /// </summary>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// Gives the view access to the application object that handles the current request.
        /// </summary>
        protected global::System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }
        
        /// <summary>
        /// The Title region renders through __Render__control2 instead of child controls.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control2(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
        }
        
        /// <summary>
        /// Writes the page title between the whitespace that surrounds it in the placeholder.
        /// </summary>
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    ");
            
            #line 2 "..\..\Views\Home\Index.aspx"
        @__w.Write(Velvarel.Node.Web.Resources._.PageTitle_Index);

            #line default
            #line hidden
            @__w.Write("\r\n");
        }
        
        /// <summary>
        /// The AdditionalHead region uses a render delegate because its script depends on the model
        /// and ViewData.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control3(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control3));
        }
        
        private void @__Render__control3(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // Opens the inline script. The variables written here become globals for the code that
            // follows in the page.
            @__w.Write("\r\n<script type=\"text/javascript\">\r\n    var isOobe = ");
            
            #line 6 "..\..\Views\Home\Index.aspx"
            // Emits the JavaScript literals true or false. Writing the bool directly would give
            // True or False, which JavaScript would read as identifiers.
            @__w.Write(Model.IsOobe ? "true" : "false");
            
            #line default
            #line hidden
            @__w.Write(";\r\n    $(function(){\r\n        ");
            
            #line 8 "..\..\Views\Home\Index.aspx"
         // Unboxing cast: ViewData["SuccessfullyConfigured"] must be present and hold a bool, or
         // this throws. The same key decides whether the main region renders the
         // #ConfigurationSummary div that this dialog code opens.
         if ((bool)ViewData["SuccessfullyConfigured"])
        {
            
            #line default
            #line hidden
            // The summary dialog is 600 pixels wide and has one button, which closes it.
            @__w.Write("\r\n            $(\'#ConfigurationSummary\').dialog({\r\n                width:600,\r\n\t" +
                        "\t        buttons: [{\r\n\t\t            text: \'");
            
            #line 13 "..\..\Views\Home\Index.aspx"
                                    // The OK label is placed between single quotes in the emitted
                                    // script.
                                    @__w.Write(Velvarel.Node.Web.Resources._.Ok);
            
            #line default
            #line hidden
            // After the dialog is set up, the summary element is made visible.
            @__w.Write("\',\r\n\t\t            click: function () { $(this).dialog(\"close\"); }\r\n\t\t        }" +
                    "]\r\n            });\r\n            $(\'#ConfigurationSummary\').show();\r\n        ");
            
            #line 18 "..\..\Views\Home\Index.aspx"
                }
        
            #line default
            #line hidden
            // Clicking #timertoggle flips the script variable countdownEnabled and relabels the
            // link with the Stop or Start text, matching the Stop label the main region gives it
            // first.
            @__w.Write("\r\n\r\n        $(\"#timertoggle\").click(function() {\r\n            countdownEnabled =" +
                    " !countdownEnabled;\r\n            $(this).html(countdownEnabled ? \"");
            
            #line 22 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Stop);
            
            #line default
            #line hidden
            @__w.Write("\" : \"");
            
            #line 22 "..\..\Views\Home\Index.aspx"
                                                                                          @__w.Write(Velvarel.Node.Web.Resources._.Start);
            
            #line default
            #line hidden
            
            #line 22 "..\..\Views\Home\Index.aspx"
                                                                                                                                    // Writes 470 bytes from offset 18372, which is
                                                                                                                                    // exactly where the EULA view's slice ends (0 +
                                                                                                                                    // 18372). These offsets only stay right if the
                                                                                                                                    // resource layout is kept in step.
                                                                                                                                    WriteUTF8ResourceString(@__w,18372,470,true);

            #line default
            #line hidden
            
            #line 23 "..\..\Views\Home\Index.aspx"
       // The save-and-restart handler is emitted only outside first-run mode, when IsOobe is
       // false.
       if(!Model.IsOobe) {

            #line default
            #line hidden
            // Attaches ajax submission to #saveAndRestartForm. beforeSubmit blocks the page with a
            // processing message and a wait indicator.
            @__w.Write("\r\n        $(\'#saveAndRestartForm\').ajaxForm({\r\n            beforeSubmit: funct" +
                    "ion () {\r\n                $.blockUI({\r\n                    message: \'");
            
            #line 27 "..\..\Views\Home\Index.aspx"
                                            @__w.Write(Velvarel.Node.Web.Resources._.UIMessage_Processing );
            
            #line default
            #line hidden
            @__w.Write("<div class=\"ajaxwait\" />\'\r\n                });\r\n            },\r\n            " +
                    "error: function (xhr, textStatus, error) {\r\n                $.unblockUI();\r" +
                    "\n                ShowErrorDialog(null, uiMessage_ErrorDialogTitle, uiMessage_Ge" +
                    "neralErrorMessage, \'");
            
            #line 32 "..\..\Views\Home\Index.aspx"
                                                                                                                                                                       // On an ajax failure the page is unblocked and a
                                                                                                                                                                       // generic error dialog opens with an OK button,
                                                                                                                                                                       // using the global message variables.
                                                                                                                                                                       @__w.Write(Velvarel.Node.Web.Resources._.Ok);
            
            #line default
            #line hidden
            // On success, a response whose Message is not null unblocks the page and opens a
            // dialog with the message, the redirect target, OK and the status code.
            @__w.Write("\');\r\n            },\r\n            success: function (response, statusText, xhr) " +
                    "{\r\n                if (response.Message != null) {\r\n                    $.unb" +
                    "lockUI();\r\n                    ShowResponseDialog(response.Redirect, response" +
                    ".Message, \'");
            
            #line 36 "..\..\Views\Home\Index.aspx"
                                                                                                                               @__w.Write(Velvarel.Node.Web.Resources._.Ok);
            
            #line default
            #line hidden
            // A response with a null Message redirects to response.Redirect without a dialog.
            @__w.Write("\', response.StatusCode);\r\n                }\r\n                else {\r\n       " +
                    "             ResponseRedirect(response.Redirect);\r\n                }\r\n     " +
                    "       }\r\n        });\r\n    ");
            
            #line 44 "..\..\Views\Home\Index.aspx"
                        }
            
            #line default
            #line hidden
            
            #line 45 "..\..\Views\Home\Index.aspx"
// Writes 2109 bytes from offset 18842, the end of the previous slice (18372 + 470). It is emitted
// whether or not the ajax handler was written.
WriteUTF8ResourceString(@__w,18842,2109,true);

            #line default
            #line hidden
        }
        
        /// <summary>
        /// The MainContent region uses a render delegate because its layout depends on the model.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControl__control4(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control4));
        }
        
        private void @__Render__control4(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write(" \r\n  ");
            
            #line 180 "..\..\Views\Home\Index.aspx"
    // First-run mode shows the setup checklist in place of the status box. Both branches are
    // followed by the sync table and summary checks below.
    if(Model.IsOobe) {
            
            #line default
            #line hidden
            // The checklist box carries the extra class firstRun alongside homeBox.
            @__w.Write("\r\n    <div class=\"homeBox firstRun\">\r\n        <h2>");
            
            #line 182 "..\..\Views\Home\Index.aspx"
           @__w.Write(Velvarel.Node.Web.Resources._.GettingStarted);
            
            #line default
            #line hidden
            @__w.Write("</h2>\r\n        <fieldset class=\"lightBlueFieldset\">\r\n            <p>");
            
            #line 183 "..\..\Views\Home\Index.aspx"
// Each step paragraph has a number span and a content span. The content is a link, a completed
// label with a check image, or plain text.
@__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_CompleteStepsBelowToConfigureDevice);

            #line default
            #line hidden
            @__w.Write("</p>\r\n            <p>\r\n                <span class=\"greenBoxStepNum\">");
            
            #line 184 "..\..\Views\Home\Index.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Step1);
            
            #line default
            #line hidden
            @__w.Write(":</span>\r\n                <span class=\"greenBoxStepContent\">\r\n                    ");
            
            #line 186 "..\..\Views\Home\Index.aspx"
// Step 1 has only two states: a link while CompletedStep is 0, and shown as done for any other
// value, including negative ones.
if(Model.CompletedStep == 0) {
            
            #line default
            #line hidden
            // The link targets for the five steps, in order, are General, Environment, Folders,
            // ContributionSettings and NetworkSettings under /Configuration.
            @__w.Write("\r\n                        <a href=\"/Configuration/General\" class=\"button\">");
            
            #line 187 "..\..\Views\Home\Index.aspx"
                                                                  @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step1_SetupGeneral);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n                    ");
            
            #line 188 "..\..\Views\Home\Index.aspx"
                } else {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <span class=\"greenBoxStepComplete\">");
            
            #line 189 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step1_SetupGeneral);
            
            #line default
            #line hidden
            // A completed step gets the green check image, with the Done text as its alt text.
            @__w.Write("</span>\r\n                        <img src=\"/Content/images/green-check.png\" alt="+
                    "\"");
            
            #line 190 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Done);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                    ");
            
            #line 191 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            @__w.Write("\r\n                </span>\r\n            </p>\r\n            <p>\r\n                <sp" +
                    "an class=\"greenBoxStepNum\">");
            
            #line 194 "..\..\Views\Home\Index.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Step2);
            
            #line default
            #line hidden
            @__w.Write(":</span>\r\n                <span class=\"greenBoxStepContent\">\r\n                " +
                    "    ");
            
            #line 196 "..\..\Views\Home\Index.aspx"
// Steps 2 to 5 follow a three-way rule for step N. The step is a link when CompletedStep equals
// N-1, done when it is greater, and plain text when it is smaller. Example: CompletedStep = 2
// shows steps 1 and 2 done, a link for step 3, and plain text for steps 4 and 5.
if(Model.CompletedStep == 1) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <a href=\"/Configuration/Environment\" class=\"butto" +
                    "n\">");
            
            #line 197 "..\..\Views\Home\Index.aspx"
                                                                       @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step2_SetupEnvironment);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n                    ");
            
            #line 198 "..\..\Views\Home\Index.aspx"
                    } else if(Model.CompletedStep > 1) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <span class=\"greenBoxStepComplete\">");
            
            #line 199 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step2_SetupEnvironment);
            
            #line default
            #line hidden
            @__w.Write("</span>\r\n                        <img src=\"/Content/images/green-check.png\" alt="+
                    "\"");
            
            #line 200 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Done);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                    ");
            
            #line 201 "..\..\Views\Home\Index.aspx"
} else {
            
            #line default
            #line hidden
            
            #line 201 "..\..\Views\Home\Index.aspx"
                      // This is the plain-text branch for a step that is not reached yet: the
                      // label with no link and no check.
                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step2_SetupEnvironment);
            
            #line default
            #line hidden
            @__w.Write("\r\n                    ");
            
            #line 202 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            @__w.Write("\r\n                </span>\r\n            </p>\r\n            <p>\r\n                <sp" +
                    "an class=\"greenBoxStepNum\">");
            
            #line 205 "..\..\Views\Home\Index.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Step3);
            
            #line default
            #line hidden
            @__w.Write(":</span>\r\n                <span class=\"greenBoxStepContent\">\r\n                " +
                    "    ");
            
            #line 207 "..\..\Views\Home\Index.aspx"
// Step 3 is the link when CompletedStep is 2, done above 2, and plain text below.
if(Model.CompletedStep == 2) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <a href=\"/Configuration/Folders\" class=\"button\">");
            
            #line 208 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step3_SetupFolders);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n                    ");
            
            #line 209 "..\..\Views\Home\Index.aspx"
                    } else if(Model.CompletedStep > 2) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <span class=\"greenBoxStepComplete\">");
            
            #line 210 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step3_SetupFolders);
            
            #line default
            #line hidden
            @__w.Write("</span>\r\n                        <img src=\"/Content/images/green-check.png\" alt="+
                    "\"");
            
            #line 211 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Done);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                    ");
            
            #line 212 "..\..\Views\Home\Index.aspx"
} else {
            
            #line default
            #line hidden
            
            #line 212 "..\..\Views\Home\Index.aspx"
                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step3_SetupFolders);
            
            #line default
            #line hidden
            @__w.Write("\r\n                    ");
            
            #line 213 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            @__w.Write("\r\n                </span>\r\n            </p>\r\n            <p>\r\n                <sp" +
                    "an class=\"greenBoxStepNum\">");
            
            #line 216 "..\..\Views\Home\Index.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Step4);
            
            #line default
            #line hidden
            @__w.Write(":</span>\r\n                <span class=\"greenBoxStepContent\">\r\n                " +
                    "    ");
            
            #line 218 "..\..\Views\Home\Index.aspx"
// Step 4 is the link at 3 and done above 3.
if(Model.CompletedStep == 3) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <a href=\"/Configuration/ContributionSettings\" c" +
                    "lass=\"button\">");
            
            #line 219 "..\..\Views\Home\Index.aspx"
                                                                               @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step4_SetupContribution);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n                    ");
            
            #line 220 "..\..\Views\Home\Index.aspx"
                    } else if(Model.CompletedStep > 3) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <span class=\"greenBoxStepComplete\">");
            
            #line 221 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step4_SetupContribution);
            
            #line default
            #line hidden
            @__w.Write("</span>\r\n                        <img src=\"/Content/images/green-check.png\" alt="+
                    "\"");
            
            #line 222 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Done);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                    ");
            
            #line 223 "..\..\Views\Home\Index.aspx"
} else {
            
            #line default
            #line hidden
            
            #line 223 "..\..\Views\Home\Index.aspx"
                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step4_SetupContribution);
            
            #line default
            #line hidden
            @__w.Write("\r\n                    ");
            
            #line 224 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            @__w.Write("\r\n                </span>\r\n            <p>\r\n                <span class=\"greenB" +
                    "oxStepNum\">");
            
            #line 227 "..\..\Views\Home\Index.aspx"
                                    @__w.Write(Velvarel.Node.Web.Resources._.Step5);
            
            #line default
            #line hidden
            @__w.Write(":</span>\r\n                <span class=\"greenBoxStepContent\">\r\n                " +
                    "    ");
            
            #line 229 "..\..\Views\Home\Index.aspx"
   // Step 5 is the link at 4 and done above 4, so from 5 upward all five steps show as done.
   if(Model.CompletedStep == 4) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <a href=\"/Configuration/NetworkSettings\" class=\"" +
                    "button\">");
            
            #line 230 "..\..\Views\Home\Index.aspx"
                                                                        @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step5_SetupNetwork);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n                    ");
            
            #line 231 "..\..\Views\Home\Index.aspx"
                    } else if(Model.CompletedStep > 4) {
            
            #line default
            #line hidden
            @__w.Write("\r\n                        <span class=\"greenBoxStepComplete\">");
            
            #line 232 "..\..\Views\Home\Index.aspx"
                                                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step5_SetupNetwork);
            
            #line default
            #line hidden
            @__w.Write("</span>\r\n                        <img src=\"/Content/images/green-check.png\" alt="+
                    "\"");
            
            #line 233 "..\..\Views\Home\Index.aspx"
                                                               @__w.Write(Velvarel.Node.Web.Resources._.Done);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n                    ");
            
            #line 234 "..\..\Views\Home\Index.aspx"
} else {
            
            #line default
            #line hidden
            
            #line 234 "..\..\Views\Home\Index.aspx"
                      @__w.Write(Velvarel.Node.Web.Resources._.Home_Oobe_Step5_SetupNetwork);
            
            #line default
            #line hidden
            @__w.Write("\r\n                    ");
            
            #line 235 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            // Closes the checklist fieldset and box. The else branch below supplies the normal
            // status box.
            @__w.Write("\r\n                </span>\r\n            </p>\r\n        </fieldset>\r\n    </div>\r" +
                    "\n  ");
            
            #line 239 "..\..\Views\Home\Index.aspx"
  }
            
            #line default
            #line hidden
            
            #line 240 "..\..\Views\Home\Index.aspx"
    else {
            
            #line default
            #line hidden
            // Outside first-run mode, a left-floated list holds the status lines and a
            // right-floated block holds the progress bar and refresh links.
            @__w.Write("\r\n    <div class=\"homeBox\">\r\n        <fieldset class=\"lightBlueFieldset\">\r\n " +
                    "         <ul style=\"float:left;\">\r\n            ");
            
            #line 243 "..\..\Views\Home\Index.aspx"
                // The pledged contribution line appears only when IsContribEnabled is true.
                if(Model.IsContribEnabled)
                {
            
            #line default
            #line hidden
            @__w.Write("\r\n                <li>");
            
            #line 244 "..\..\Views\Home\Index.aspx"
                    @__w.Write(Velvarel.Node.Web.Resources._.PledgedContribution);
            
            #line default
            #line hidden
            @__w.Write(": ");
            
            #line 244 "..\..\Views\Home\Index.aspx"
                                                                                    // CommittedStorageQuota is written as-is, followed
                                                                                    // by a fixed "GB" suffix. For example, 50 renders as
                                                                                    // 50GB.
                                                                                    @__w.Write(Model.CommittedStorageQuota);
            
            #line default
            #line hidden
            @__w.Write("GB</li>\r\n            ");
            
            #line 245 "..\..\Views\Home\Index.aspx"
                }
            
            #line default
            #line hidden
            @__w.Write("\r\n            <li>");
            
            #line 246 "..\..\Views\Home\Index.aspx"
                @__w.Write(Velvarel.Node.Web.Resources._.DeviceUptime);
            
            #line default
            #line hidden
            @__w.Write(": <span id=\"serviceUptime\">");
            
            #line 246 "..\..\Views\Home\Index.aspx"
           // ServiceUptime is written as-is inside the span with id serviceUptime.
           @__w.Write(Model.ServiceUptime);
            
            #line default
            #line hidden
            // An empty #progressbar div and the #refreshnow and #timertoggle links follow. The ids
            // are the hooks the head script binds to.
            @__w.Write("</span></li>\r\n          </ul>\r\n          <div style=\"float:right; width:12" +
                    "0px; text-align: right;\">\r\n            <div id=\"progressbar\"></div>\r\n        " +
                    "    <div class=\"refreshControls\">\r\n                <a id=\"refreshnow\" href=" +
                    "\"#\">");
            
            #line 250 "..\..\Views\Home\Index.aspx"
                                            @__w.Write(Velvarel.Node.Web.Resources._.RefreshNow);
            
            #line default
            #line hidden
            @__w.Write("</a> | <a id=\"timertoggle\" href=\"#\">");
            
            #line 250 "..\..\Views\Home\Index.aspx"
                                                                                                // The toggle starts with the Stop label, so the
                                                                                                // first click in the head script switches it to
                                                                                                // Start.
                                                                                                @__w.Write(Velvarel.Node.Web.Resources._.Stop);
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n            </div>\r\n          </div>\r\n          <br style=\"clear:both;\" />\r\n" +
                    "        </fieldset>\r\n    </div>\r\n  ");
            
            #line 255 "..\..\Views\Home\Index.aspx"
  }
            
            #line default
            #line hidden
            
            #line 256 "..\..\Views\Home\Index.aspx"
   // The folder table renders only when IsSyncEnabled is true. SyncFolders must then be non-null,
   // because foreach over null throws.
   if(Model.IsSyncEnabled) { 
            
            #line default
            #line hidden
            // The header row has five columns: local folder, cloud folder, synced files, files in
            // progress, and last report.
            @__w.Write("\r\n    <fieldset class=\"lightBlueFieldset\">\r\n        <table id=\"documentList\" w" +
                    "idth=\"100%\">\r\n          <tbody id=\"syncFolders\">\r\n            <tr id=\"docL" +
                    "istHeadRow\">\r\n              <th>");
            
            #line 260 "..\..\Views\Home\Index.aspx"
                 @__w.Write(Velvarel.Node.Web.Resources._.LocalFolder);
            
            #line default
            #line hidden
            @__w.Write("</th>\r\n              <th>");
            
            #line 261 "..\..\Views\Home\Index.aspx"
                 @__w.Write(Velvarel.Node.Web.Resources._.CloudFolder);
            
            #line default
            #line hidden
            @__w.Write("</th>\r\n              <th class=\"centerCell\">");
            
            #line 262 "..\..\Views\Home\Index.aspx"
                                @__w.Write(Velvarel.Node.Web.Resources._.SyncdFiles);
            
            #line default
            #line hidden
            @__w.Write("</th>\r\n              <th class=\"centerCell\">");
            
            #line 263 "..\..\Views\Home\Index.aspx"
                                @__w.Write(Velvarel.Node.Web.Resources._.FilesInProgress);
            
            #line default
            #line hidden
            @__w.Write("</th>\r\n              <th>");
            
            #line 264 "..\..\Views\Home\Index.aspx"
                 @__w.Write(Velvarel.Node.Web.Resources._.Reported);
            
            #line default
            #line hidden
            @__w.Write("</th>\r\n            </tr>\r\n            ");
            
            #line 266 "..\..\Views\Home\Index.aspx"
 // Rows alternate stripe classes using a zero-based counter read before it is incremented. The
 // first, third and fifth rows get shaded, and the second and fourth get unshaded.
 var counter = 0; 
string stripeClass = String.Empty; string shadedClass = "shaded"; string unshadedClass = "unshaded"; 
foreach(var folder in Model.SyncFolders) { 
stripeClass = ( counter % 2 == 0) ? shadedClass : unshadedClass; counter++; 
            
            #line default
            #line hidden
            @__w.Write("\r\n            <tr id=\"");
            
            #line 270 "..\..\Views\Home\Index.aspx"
                   // The row id is CloudFolder with apostrophes dropped and spaces turned into
                   // underscores, then attribute-encoded. For example, "Bob's Files" becomes
                   // Bobs_Files. Names that differ only in those characters end up with the same
                   // id.
                   @__w.Write(System.Web.HttpUtility.HtmlAttributeEncode(folder.CloudFolder.Replace("\'", "").Replace(" ", "_")));
            
            #line default
            #line hidden
            @__w.Write("\" class=\"");
            
            #line 270 "..\..\Views\Home\Index.aspx"
                                                                                                @__w.Write(stripeClass);
            
            #line default
            #line hidden
            @__w.Write("\">\r\n              <td class=\"localFolder\">");
            
            #line 271 "..\..\Views\Home\Index.aspx"
                                  // The folder names and the report time are HTML-encoded. The
                                  // three counts are written as-is.
                                  @__w.Write(System.Web.HttpUtility.HtmlEncode(folder.LocalFolder));
            
            #line default
            #line hidden
            @__w.Write("</td>\r\n              <td class=\"cloudFolder\">");
            
            #line 272 "..\..\Views\Home\Index.aspx"
                                 @__w.Write(System.Web.HttpUtility.HtmlEncode(folder.CloudFolder));
            
            #line default
            #line hidden
            @__w.Write("</td>\r\n              <td class=\"centerCell\"><span class=\"syncedFiles\">");
            
            #line 273 "..\..\Views\Home\Index.aspx"
                                                         // SyncedFiles and TotalFiles go in separate spans,
                                                         // so the cell reads "n of m". For example, 40 of
                                                         // 120.
                                                         @__w.Write(folder.SyncedFiles);
            
            #line default
            #line hidden
            @__w.Write("</span> of <span class=\"totalFiles\">");
            
            #line 273 "..\..\Views\Home\Index.aspx"
                                                                                               @__w.Write(folder.TotalFiles);
            
            #line default
            #line hidden
            @__w.Write("</span></td>\r\n              <td class=\"filesInProgress centerCell\">");
            
            #line 274 "..\..\Views\Home\Index.aspx"
                                                // PendingFiles fills the in-progress column.
                                                @__w.Write(folder.PendingFiles);
            
            #line default
            #line hidden
            @__w.Write("</td>\r\n              <td class=\"lastTimeReported\">");
            
            #line 275 "..\..\Views\Home\Index.aspx"
                               @__w.Write(System.Web.HttpUtility.HtmlEncode(folder.LastTimeReported));
            
            #line default
            #line hidden
            @__w.Write("</td>\r\n            </tr>\r\n            ");
            
            #line 277 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            // Closes the table body, the table and the fieldset after the last folder row.
            @__w.Write("\r\n          </tbody>\r\n        </table>\r\n    </fieldset>\r\n    ");
            
            #line 280 "..\..\Views\Home\Index.aspx"
}
            
            #line default
            #line hidden
            
            #line 281 "..\..\Views\Home\Index.aspx"
   // Same ViewData key and cast as the head script. The div rendered here is the element that
   // script turns into a dialog.
   if((bool)ViewData["SuccessfullyConfigured"]) {

            #line default
            #line hidden
            @__w.Write("\r\n           <div id=\"ConfigurationSummary\">\r\n             ");
            
            #line 283 "..\..\Views\Home\Index.aspx"
      // The configuration summary partial gets this page's HomeViewModel, so that view must accept
      // this model type.
      Html.RenderPartial("~/Views/Configuration/ConfigurationSummary.aspx", Model);

            #line default
            #line hidden
            @__w.Write("\r\n           </div>\r\n    ");
            
            #line 285 "..\..\Views\Home\Index.aspx"
   }
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(System.Web.UI.Control @__ctrl) {
            // The control passed in is this page itself, cast so its master page can be set.
            global::ASP.views_home_index_aspx @__ctrl1 = ((global::ASP.views_home_index_aspx)(@__ctrl));
            // The master page file is set before the content templates are registered.
            @__ctrl1.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            // The three keys name the master page placeholders. Each builder installs the matching
            // render delegate when its template is instantiated.
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control2)));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control3)));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControl__control4)));
            // The whitespace between the content blocks is kept as literal children of the page.
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
        }
        
        /// <summary>
        /// Base initialization runs first. The shared string resource is then attached before the
        /// tree is built, so the rendering slices can be read. The dependencies are added last.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(global::ASP.views_home_index_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_home_index_aspx.@__fileDependencies);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public override int GetTypeHashCode() {
            // Returns a fixed value for this page type.
            return -2002049436;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            // Handler entry point. The base page pipeline runs FrameworkInitialize and then
            // renders the regions.
            base.ProcessRequest(context);
        }
    }
}

#pragma warning restore 1591
