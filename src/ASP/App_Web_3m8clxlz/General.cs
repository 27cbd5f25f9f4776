/*
 * Renders the general configuration page for a GeneralModel: node name and location, device-type
 * checkboxes, an optional customer section and a submit button, all inside a form that posts to
 * /Configuration/PostGeneral. The first construction caches the page's string resource and its
 * file dependencies in statics. FrameworkInitialize then points rendering at that resource, builds
 * the control tree against the Site.Master master page and registers four content templates. Each
 * template's builder installs a render method that writes markup straight to the writer, mixing
 * literal text, localized Resources strings, model values and MVC HTML helpers. The
 * JavaScriptVariables template defines script globals that the AdditionalHead script reads, such
 * as the submit button id, the names used for uniqueness checks and the OOBE flag.
 */
namespace ASP {
    using System;
    using System.Web.Mvc;
    using System.Web.Mvc.Html;
    using System.Web.Security;
    using System.Web.UI;
    using System.Linq;
    using Velvarel.Control.Client.Model;
    using Velvarel.Node.Web.Models;
    using Velvarel.Node.Web.Utility;
    using Resources = Velvarel.Node.Web.Resources._;

    
    public class views_configuration_general_aspx : System.Web.Mvc.ViewPage<GeneralModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        
        /// <summary>
        /// Set by the first constructed instance, so later instances reuse the cached resource and
        /// dependencies instead of reading them again.
        /// </summary>
        private static bool @__initialized;
        /// <summary>
        /// The page's string resource, read once and later passed to SetStringResourcePointer.
        /// Every WriteUTF8ResourceString call reads its offset and length range from it.
        /// </summary>
        private static object @__stringResource;
        /// <summary>
        /// Wrapped form of the two dependency paths, attached to each request in
        /// FrameworkInitialize.
        /// </summary>
        private static object @__fileDependencies;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_configuration_general_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Configuration/General.aspx";
            if ((views_configuration_general_aspx.@__initialized == false)) {
                views_configuration_general_aspx.@__stringResource = this.ReadStringResource();
                // Both the page markup and its master page are listed, so a change to either one
                // is tracked as a dependency.
                string[] dependencies = new string[2];
                dependencies[0] = "~/Views/Configuration/General.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                views_configuration_general_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                views_configuration_general_aspx.@__initialized = true;
            }
        }
        
        /// <summary>
        /// The cast throws InvalidCastException if the context's profile is not a DefaultProfile.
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


        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTitle(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderTitle));
        }
        
        /// <summary>
        /// Writes the index page title and the General label, joined by a spaced hyphen and padded
        /// with line breaks.
        /// </summary>
        private void @__RenderTitle(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n   ");
            @__w.Write(Resources.PageTitle_Index);
            @__w.Write(" - ");
            @__w.Write(Resources.General);
            @__w.Write("\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlJavaScriptVariablesContent(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderJavaScriptVariablesContent));
        }
        
        /// <summary>
        /// Writes one script block of globals. ButtonLabel and DeviceType go out as raw text inside
        /// single quotes, and CommittedStorageQuota as a bare number. The flags, the store path and
        /// the name lists go through Html.SerializeToJS instead. For example, a quota of 500 yields
        /// "var committedStorageQuota = 500;".
        /// </summary>
        private void @__RenderJavaScriptVariablesContent(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    <script type=\"text/javascript\">\r\n        var submitButtonId = \'#genera" +
                    "lSubmitButton\';\r\n        var currentButtonText = \'");

#line 64 "..\..\Views\Configuration\General.aspx"
                                     @__w.Write(Model.ButtonLabel);

#line default
#line hidden
            @__w.Write("\';\r\n        var contributionButtonText = \'");

#line 65 "..\..\Views\Configuration\General.aspx"
                                        @__w.Write(Resources.ConfigureContribution);

#line default
#line hidden
            @__w.Write("\';\r\n        var contributionAmountButtonText = \'");

#line 66 "..\..\Views\Configuration\General.aspx"
                                              @__w.Write(Resources.ConfigureContributionAmount);

#line default
#line hidden
            @__w.Write("\';\r\n        var currentDeviceType = \'");

#line 67 "..\..\Views\Configuration\General.aspx"
                            @__w.Write(Model.DeviceType);

#line default
#line hidden
            @__w.Write("\';\r\n        var isContributionFolderRequired = ");

#line 68 "..\..\Views\Configuration\General.aspx"
                                      @__w.Write(Html.SerializeToJS(Model.IsContributionFolderRequired));

#line default
#line hidden
            @__w.Write(";\r\n        var isContributionPledgeRequired = ");

#line 69 "..\..\Views\Configuration\General.aspx"
                                             @__w.Write(Html.SerializeToJS(Model.IsContributionPledgeRequired));

#line default
#line hidden
            @__w.Write(";\r\n        var fragmentStorePath = ");

#line 70 "..\..\Views\Configuration\General.aspx"
                                   @__w.Write(Html.SerializeToJS(Model.FragmentStorePath));

#line default
#line hidden
            @__w.Write(";\r\n        var committedStorageQuota = ");

#line 71 "..\..\Views\Configuration\General.aspx"
                                        @__w.Write(Model.CommittedStorageQuota);

#line default
#line hidden
            @__w.Write(";\r\n        var existingNodeNames = ");

#line 72 "..\..\Views\Configuration\General.aspx"
                                 @__w.Write(Html.SerializeToJS(Model.NodeNames));

#line default
#line hidden
            @__w.Write(";\r\n        var existingCustomerNames = Array();\r\n        ");

#line 74 "..\..\Views\Configuration\General.aspx"
         // existingCustomerNames starts as an empty Array and is replaced only when CustomerList
         // is non-null. A null list therefore leaves the customer-name check with nothing to match
         // against.
         if (Model.CustomerList != null) { 

#line default
#line hidden
            @__w.Write("\r\n            existingCustomerNames = ");

#line 75 "..\..\Views\Configuration\General.aspx"
                                    // Only the Name of each customer is projected, so the
                                    // client-side check compares names, not ids.
                                    @__w.Write(Html.SerializeToJS(Model.CustomerList.Select(c => c.Name)));

#line default
#line hidden
            @__w.Write(";\r\n        ");

#line 76 "..\..\Views\Configuration\General.aspx"
         } 

#line default
#line hidden
            @__w.Write("\r\n        var isOobe = ");

#line 77 "..\..\Views\Configuration\General.aspx"
                     @__w.Write(Html.SerializeToJS(Model.IsOobe));

#line default
#line hidden
            @__w.Write(";\r\n    </script>\r\n");

        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlAddlHead(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderAddlHead));
        }
        
        /// <summary>
        /// Emits the page's script include and a document-ready handler that wires validators and
        /// change handlers. The include URL carries CssAndJsVersion as a query value, so changing
        /// that value changes the URL the browser requests.
        /// </summary>
        private void @__RenderAddlHead(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    <script type=\"text/javascript\" src=\"/Content/js/general.include.js?v=");

#line 86 "..\..\Views\Configuration\General.aspx"
                                                     @__w.Write(Model.CssAndJsVersion);

#line default
#line hidden
            @__w.Write("\"></script>\r\n    <script type=\"text/javascript\">\r\n        $(document).ready(func" +
                    "tion () {\r\n            bindIsDirtyToFormElements();\r\n        ");

#line 89 "..\..\Views\Configuration\General.aspx"
         // Outside OOBE the submit button starts disabled, using submitButtonId from the
         // JavaScriptVariables block. During OOBE it stays enabled.
         if (!Model.IsOobe) { 

#line default
#line hidden
            @__w.Write("\r\n            disableButton(submitButtonId);\r\n        ");

#line 91 "..\..\Views\Configuration\General.aspx"
         } 

#line default
#line hidden
            // Writes a stored block of markup from the page's string resource, selected by offset
            // and length. These ranges belong to the resource read in the constructor and cannot
            // be edited apart from it. The localized message written next continues the script
            // where the block stops.
            this.WriteUTF8ResourceString(@__w, 23342, 287, true);
            @__w.Write(Resources.ValidatorMessage_UniqueNodeNameRequired);
            // The customer-name rule passes only when $.inArray returns -1, meaning the typed
            // value is not an exact, case-sensitive match for any entry in existingCustomerNames.
            // With ["North","South"], typing "North" fails and "north" passes.
            @__w.Write("\');\r\n\r\n            $.validator.addMethod(\"uniqueCustomerNameRequired\", function(value, element) {\r\n" +
                    "                return $.inArray(value, existingCustomerNames) == -1;\r\n            }, \'");
            @__w.Write(Resources.ValidatorMessage_UniqueCustomerNameRequired);
            // noDecimals accepts an empty optional field or any value with no period: "125" passes
            // and "12.5" fails.
            @__w.Write("\');\r\n\r\n            $.validator.addMethod(\"noDecimals\", function (value, element) {\r\n" +
                    "                return this.optional(element) || /^[^\\.]+$/i.test(value);\r\n            }, \'");
            @__w.Write(Resources.ValidatorMessage_NoDecimals);
            // specialChars rejects any value containing ;, >, <, &, ! or #, and lets an empty
            // optional field through.
            @__w.Write("\');\r\n\r\n            $.validator.addMethod(\"specialChars\", function (value, element) {\r\n" +
                    "                return this.optional(element) || /^[^;\\>\\<\\&\\!\\#]+$/i.test(value);\r\n            }, \'");
            @__w.Write(Resources.ValidatorMessage_SpecialCharacters);
            // The device-type rule ignores its arguments and passes when at least one element of
            // class deviceTypeGroup is checked. In MainContent that means the sync or the
            // contribute checkbox.
            @__w.Write("\');\r\n\r\n            $.validator.addMethod(\'deviceTypeGroup\', function(val, validator) {\r\n" +
                    "                return $(\'.deviceTypeGroup:checked\').length > 0;\r\n            },\'");
            @__w.Write(Resources.ValidatorMessage_DeviceTypeRequired);
            // Further stored blocks alternate with localized strings: the processing text and two
            // Ok labels. The blocks' contents come from the string resource, and their offsets
            // must stay in ascending order to match it.
            this.WriteUTF8ResourceString(@__w, 23629, 277, true);
            @__w.Write(Resources.UIMessage_Processing);
            this.WriteUTF8ResourceString(@__w, 23906, 312, true);
            @__w.Write(Resources.Ok);
            this.WriteUTF8ResourceString(@__w, 24218, 311, true);
            @__w.Write(Resources.Ok);
            this.WriteUTF8ResourceString(@__w, 24529, 892, true);
            // The customer change handler is bound only when the customer dropdown is rendered,
            // because #CustomerIdString exists only then. handleCustomerChange runs once first, so
            // the initial state matches the selected option.
            if (Model.ShowCustomerDropDown) {
                @__w.Write("\r\n            handleCustomerChange();\r\n            $(\'#CustomerIdString\').change(handleCustomerChange);\r\n    ");
            }
            // Runs the device-type handler once for the initial checkbox state and binds it to
            // later changes. It then focuses the name box and passes currentDeviceType to
            // determineContributionFolderStatus.
            @__w.Write("\r\n\r\n            handleDeviceTypeChange();\r\n            $(\'.deviceTypeGroup\').change(handleDeviceTypeChange);\r\n\r\n" +
                    "            $(\'#DeviceName\').focus();\r\n\r\n            determineContributionFolderStatus(currentDeviceType);\r\n" +
                    "        });\r\n    </script>\r\n");

        }

          [System.Diagnostics.DebuggerNonUserCodeAttribute()]
          public override int GetTypeHashCode() {
              return 1705845008;
          }

        #region Delegate Methods
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlContent1(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderContent1));
        }
        
        /// <summary>
        /// Renders the form: a fieldset for name, location and device type, an optional customer
        /// fieldset, two hidden flags, the footer partial and the submit button. Field names come
        /// from the GeneralModel expressions, so renaming a model property changes the posted field
        /// name.
        /// </summary>
        private void @__RenderContent1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n<form action=\"/Configuration/PostGeneral\" method=\"post\" id=\"generalForm\">\r\n  " +
                    "  <!--This page has all content in a right shifted box.-->\r\n    <div class=" +
                    "\"contentWrapper\">\r\n        <h2>");

#line 142 "..\..\Views\Configuration\General.aspx"
       @__w.Write(Resources.General_ProvideNameAndLocation);

#line default
#line hidden
            @__w.Write("</h2>\r\n        <fieldset class=\"lightBlueFieldset\">\r\n            <!-- Name and lo" +
                    "cation -->\r\n            <p>\r\n                ");

#line 145 "..\..\Views\Configuration\General.aspx"
           @__w.Write(Resources.General_ProvideNameAndLocationDescription);

#line default
#line hidden
            @__w.Write("\r\n            </p>\r\n            <div>\r\n                <table id=\"generalFormTab" +
                    "le\">\r\n                    <tr>\r\n                        <td class=\"formLabel" +
                    "\"><label>");

#line 150 "..\..\Views\Configuration\General.aspx"
                             @__w.Write(Resources.NodeName);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                        <td class=\"formField\">");

#line 151 "..\..\Views\Configuration\General.aspx"
                                         // The MVC helper renders the anonymous property
                                         // data_length as a data-length attribute, because
                                         // underscores in attribute names become hyphens. The
                                         // class list shares its names with the required and
                                         // specialChars rules.
                                         @__w.Write(Html.TextBoxFor(m => m.DeviceName, new { @class = "required specialChars", @data_length = "100" }));

#line default
#line hidden
            @__w.Write(" <span class=\"requiredElement\">*</span></td>\r\n                        <td class=\"f" +
                    "ormStatus\" colspan=\"2\"></td>\r\n                    </tr>\r\n                   " +
                    " <tr>\r\n                        <td class=\"formLabel\"><label>");

#line 154 "..\..\Views\Configuration\General.aspx"
                                 @__w.Write(Resources.NodeLocation);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                        <td class=\"formField\">");

#line 155 "..\..\Views\Configuration\General.aspx"
                                         @__w.Write(Html.TextBoxFor(m => m.DeviceLocation, new { @class = "specialChars", @data_length = "100" }));

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 25421, 568, true);
            @__w.Write(Resources.DeviceType);
            @__w.Write(":</label></td>\r\n                        <td class=\"formField\" colspan=\"2\">\r\n                            ");

#line 159 "..\..\Views\Configuration\General.aspx"
                       // Both device-type checkboxes share the class deviceTypeGroup. The
                       // deviceTypeGroup rule and the handleDeviceTypeChange binding select
                       // elements by that class.
                       @__w.Write(Html.CheckBoxFor(m => m.IsSyncNode, new { @class = "deviceTypeGroup" }));

#line default
#line hidden
            @__w.Write(" ");
            @__w.Write(Resources.Sync);
            @__w.Write(@" <img src=""/Content/images/HelpBalloon.gif"" class=""moreInfo"" data-tooltip=""");

#line 159 "..\..\Views\Configuration\General.aspx"
                                                                                                                                                                                                                                                                 @__w.Write(Resources.MoreInfo_Sync);

#line default
#line hidden
            @__w.Write("\" />\r\n                            <br />\r\n                            ");

#line 161 "..\..\Views\Configuration\General.aspx"
                       @__w.Write(Html.CheckBoxFor(m => m.IsStorageNode, new { @class = "deviceTypeGroup" }));

#line default
#line hidden
            @__w.Write(" ");
            @__w.Write(Resources.ContributeLong);
            @__w.Write(" <img src=\"/Content/images/HelpBalloon.gif\" class=\"moreInfo\" data-tooltip=\"");

#line 161 "..\..\Views\Configuration\General.aspx"
                                                                                                                                                                                                                       @__w.Write(Resources.MoreInfo_Contrib);

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 25989, 606, true);

#line 167 "..\..\Views\Configuration\General.aspx"
              // The contribution message is written only for restricted accounts. Otherwise
              // nothing is emitted between the device-type table and the closing tags.
              if (Model.IsRestrictedAccount) {

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 26595, 322, true);

#line 171 "..\..\Views\Configuration\General.aspx"
                           // ContributionMessage is written without HTML encoding, so any markup
                           // it contains is rendered as markup.
                           @__w.Write(Model.ContributionMessage);

#line default
#line hidden
            @__w.Write("</div></td>\r\n                            </tr>\r\n                        </table>\r\n" +
                    "                    ");

#line 175 "..\..\Views\Configuration\General.aspx"
                    }

#line default
#line hidden
            @__w.Write("\r\n            </div>\r\n        </fieldset>\r\n        \r\n        ");

#line 178 "..\..\Views\Configuration\General.aspx"
        // The whole customer section, including its heading, appears only when
        // ShowCustomerDropDown is true.
        if (Model.ShowCustomerDropDown) {

#line default
#line hidden
            @__w.Write("\r\n            <h2>");

#line 179 "..\..\Views\Configuration\General.aspx"
           @__w.Write(Resources.General_ProvideCustomerInformation);

#line default
#line hidden
            @__w.Write("</h2>\r\n            <fieldset class=\"lightBlueFieldset\">\r\n                <!-- Cus" +
                    "tomer info -->\r\n                <div class=\"rightAlignForm\" style=\"width:317px" +
                    ";\">\r\n                    ");

#line 182 "..\..\Views\Configuration\General.aspx"
               if (Model.ShowCustomerDropDown) {

#line default
#line hidden
            @__w.Write("\r\n\r\n                        <table class=\"generalForm\">\r\n                 " +
                    "           <tr>\r\n                                <td class=\"formLabel\"><label>" +
                    "");

#line 186 "..\..\Views\Configuration\General.aspx"
                                         @__w.Write(Resources.Customer);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                                <td class=\"formField\">");

#line 187 "..\..\Views\Configuration\General.aspx"
                                                 // The dropdown binds CustomerIdString, the same id
                                                 // the AdditionalHead script watches for changes.
                                                 // GetCustomerSelectList supplies its options.
                                                 @__w.Write(Html.DropDownListFor(m => m.CustomerIdString, Model.GetCustomerSelectList()));

#line default
#line hidden
            this.WriteUTF8ResourceString(@__w, 26917, 397, true);

#line 188 "..\..\Views\Configuration\General.aspx"
                                                                      @__w.Write(Resources.NewCustomer);

#line default
#line hidden
            @__w.Write("</h3></td>\r\n                                </tr>\r\n                                " +
                    "<tr>\r\n                                    <td class=\"formLabel\"><label>");

#line 190 "..\..\Views\Configuration\General.aspx"
                                             @__w.Write(Resources.Name);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                                    <td class=\"formField\">");

#line 191 "..\..\Views\Configuration\General.aspx"
                                                     // New customer names get the
                                                     // uniqueCustomerNameRequired class, which shares its
                                                     // name with the rule that compares against
                                                     // existingCustomerNames.
                                                     @__w.Write(Html.TextBoxFor(m => m.NewCustomerName, new { @class = "specialChars uniqueCustomerNameRequired", @data_length = "100" }));

#line default
#line hidden
            @__w.Write("</td>\r\n                                    <td class=\"formStatus\"></td>\r\n      " +
                    "                          </tr>\r\n                                <tr>\r\n        " +
                    "                            <td class=\"formLabel\"><label>");

#line 194 "..\..\Views\Configuration\General.aspx"
                                             @__w.Write(Resources.Description);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                                    <td class=\"formField\">");

#line 195 "..\..\Views\Configuration\General.aspx"
                                                     @__w.Write(Html.TextBoxFor(m => m.NewCustomerDescription, new { @class = "specialChars", @data_length = "500" }));

#line default
#line hidden
            @__w.Write("</td>\r\n                                    <td class=\"formStatus\"></td>\r\n      " +
                    "                          </tr>\r\n                                <tr>\r\n        " +
                    "                            <td class=\"formLabel\"><label>");

#line 198 "..\..\Views\Configuration\General.aspx"
                                             @__w.Write(Resources.Email);

#line default
#line hidden
            @__w.Write(":</label></td>\r\n                                    <td class=\"formField\">");

#line 199 "..\..\Views\Configuration\General.aspx"
                                                     // The email box carries only a length attribute of
                                                     // 128 and no validation class names.
                                                     @__w.Write(Html.TextBoxFor(m => m.NewCustomerEmail, new { @data_length = "128" }));

#line default
#line hidden
            @__w.Write("</td>\r\n                                    <td class=\"formStatus\"></td>\r\n      " +
                    "                          </tr>\r\n                            </table>\r\n        " +
                    "                </div>\r\n                    ");

#line 203 "..\..\Views\Configuration\General.aspx"
                }

#line default
#line hidden
            @__w.Write("\r\n                </div>\r\n            </fieldset>\r\n        ");

#line 205 "..\..\Views\Configuration\General.aspx"
        }

#line default
#line hidden
            @__w.Write("\r\n    </div>\r\n\r\n    ");

#line 208 "..\..\Views\Configuration\General.aspx"
// The two requirement flags go back with the post as hidden fields, mirroring the script globals
// of the same names.
@__w.Write(Html.HiddenFor(m => m.IsContributionFolderRequired));

#line default
#line hidden
            @__w.Write("\r\n    ");

#line 209 "..\..\Views\Configuration\General.aspx"
@__w.Write(Html.HiddenFor(m => m.IsContributionPledgeRequired));

#line default
#line hidden
            @__w.Write("\r\n\r\n    <div id=\"footerStats\">\r\n        ");

#line 211 "..\..\Views\Configuration\General.aspx"
   // RenderPartial writes the FooterStats view itself rather than returning a string, so it is
   // called alone instead of through @__w.Write. It receives the same model as this page.
   Html.RenderPartial("FooterStats", Model);

#line default
#line hidden
            @__w.Write("\r\n        <div id=\"footerRight\">\r\n            <!--This will be a Submit button for" +
                    " the form-->\r\n            <input id=\"generalSubmitButton\" class=\"button\" type=" +
                    "\"submit\" value=\"");

#line 213 "..\..\Views\Configuration\General.aspx"
   // The submit button's text is ButtonLabel, the same value stored in currentButtonText, and its
   // id matches submitButtonId.
   @__w.Write(Model.ButtonLabel);

#line default
#line hidden
            @__w.Write("\"/>\r\n        </div>\r\n    </div>\r\n</form>\r\n");

        }
        
        #endregion
        
        /// <summary>
        /// Sets an empty title and the Site.Master master page, applies the request culture, then
        /// registers the four content templates by placeholder name. Each CompiledTemplateBuilder
        /// wraps one __BuildControl method, which only attaches its render delegate when the
        /// template is instantiated.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void @__BuildControlTree(ASP.views_configuration_general_aspx @__ctrl) {
            
            #line 1 "..\..\Views\Configuration\General.aspx"
this.Page.Title = "";

#line default
#line hidden
            
            #line 1 "..\..\Views\Configuration\General.aspx"
this.Page.MasterPageFile = "~/Views/Shared/Site.Master";

#line default
#line hidden
            
            #line 4 "..\..\Views\Configuration\General.aspx"
this.InitializeCulture();

#line default
#line hidden
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlTitle)));
            this.AddContentTemplate("JavaScriptVariables", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlJavaScriptVariablesContent)));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlAddlHead)));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlContent1)));
            // The whitespace literals between the content regions are added to the page as child
            // controls.
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            
            #line 61 "..\..\Views\Configuration\General.aspx"
@__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));

#line default
#line hidden
            
            #line 83 "..\..\Views\Configuration\General.aspx"
@__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));

#line default
#line hidden
            
            #line 141 "..\..\Views\Configuration\General.aspx"
@__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));

#line default
#line hidden
            
            #line 216 "..\..\Views\Configuration\General.aspx"
@__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));

#line default
#line hidden
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(views_configuration_general_aspx.@__stringResource, 0);
			@__BuildControlTree(this);
            AddWrappedFileDependencies(views_configuration_general_aspx.@__fileDependencies);
        }
        
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
