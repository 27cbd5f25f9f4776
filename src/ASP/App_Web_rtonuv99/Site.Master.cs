namespace ASP {
    using System;
    using System.Web;
    using System.Resources;
    using System.Web.Caching;
    using System.Web.Profile;
    using System.Web.SessionState;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    
    using System.Web.UI;
    using System.Web.UI.WebControls;

    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Compilation.MvcBuildProvider", "4.0.0.0")]
    [System.Web.UI.ControlBuilderAttribute(typeof(System.Web.Compilation.TemplateControlBuilder))]
    
    public class views_shared_site_master : System.Web.Mvc.ViewMasterPage<Velvarel.Node.Web.Models.MasterViewModel> {
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder Title;
        
        private global::System.Web.UI.ITemplate __Template_Title;
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainCss;
        
        private global::System.Web.UI.ITemplate __Template_MainCss;
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder JavaScriptVariables;
        
        private global::System.Web.UI.ITemplate __Template_JavaScriptVariables;
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder AdditionalHead;
        
        private global::System.Web.UI.ITemplate __Template_AdditionalHead;
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
        
        private global::System.Web.UI.ITemplate __Template_MainContent;

        private static bool @__initialized;

        private static object @__stringResource;

        [System.Diagnostics.DebuggerNonUserCode]
        public views_shared_site_master() {
            this.AppRelativeVirtualPath = "~/Views/Shared/Site.Master";
            if ((global::ASP.views_shared_site_master.@__initialized == false)) {
                global::ASP.views_shared_site_master.@__stringResource = this.ReadStringResource();
                global::ASP.views_shared_site_master.@__initialized = true;
            }
            this.ContentPlaceHolders.Add("title");
            this.ContentPlaceHolders.Add("maincss");
            this.ContentPlaceHolders.Add("javascriptvariables");
            this.ContentPlaceHolders.Add("additionalhead");
            this.ContentPlaceHolders.Add("maincontent");
        }
        
        protected new System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(base.Context.Profile));
            }
        }
        
        protected global::System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }
        
        [System.Web.UI.TemplateContainerAttribute(typeof(global::System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual global::System.Web.UI.ITemplate Template_Title {
            get {
                return this.__Template_Title;
            }
            set {
                this.__Template_Title = value;
            }
        }
        
        [System.Web.UI.TemplateContainerAttribute(typeof(global::System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual global::System.Web.UI.ITemplate Template_MainCss {
            get {
                return this.__Template_MainCss;
            }
            set {
                this.__Template_MainCss = value;
            }
        }
        
        [System.Web.UI.TemplateContainerAttribute(typeof(global::System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual global::System.Web.UI.ITemplate Template_JavaScriptVariables {
            get {
                return this.__Template_JavaScriptVariables;
            }
            set {
                this.__Template_JavaScriptVariables = value;
            }
        }
        
        [System.Web.UI.TemplateContainerAttribute(typeof(global::System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual global::System.Web.UI.ITemplate Template_AdditionalHead {
            get {
                return this.__Template_AdditionalHead;
            }
            set {
                this.__Template_AdditionalHead = value;
            }
        }
        
        [System.Web.UI.TemplateContainerAttribute(typeof(global::System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual global::System.Web.UI.ITemplate Template_MainContent {
            get {
                return this.__Template_MainContent;
            }
            set {
                this.__Template_MainContent = value;
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlMeta @__BuildControl__control3() {
            global::System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlMeta();
            ((global::System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "Content-Type");
            @__ctrl.Content = "text/html; charset=utf-8";
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlTitle() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.Title = @__ctrl;
            @__ctrl.ID = "Title";
            if ((this.ContentTemplates != null)) {
                this.__Template_Title = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["Title"]));
            }
            if ((this.__Template_Title != null)) {
                this.__Template_Title.InstantiateIn(@__ctrl);
            }
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlTitle @__BuildControl__control4() {
            global::System.Web.UI.HtmlControls.HtmlTitle @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlTitle();
            global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n        "));
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl1;
            @__ctrl1 = this.@__BuildControlTitle();
            @__parser.AddParsedSubObject(@__ctrl1);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n    "));
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.Mvc.ViewType @__BuildControl__control5() {
            global::System.Web.Mvc.ViewType @__ctrl;
            @__ctrl = new global::System.Web.Mvc.ViewType();
            @__ctrl.TypeName = "System.Web.Mvc.ViewMasterPage<Velvarel.Node.Web.Models.MasterViewModel>";
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlMainCss() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.MainCss = @__ctrl;
            @__ctrl.ID = "MainCss";
            if ((this.ContentTemplates != null)) {
                this.__Template_MainCss = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["MainCss"]));
            }
            if ((this.__Template_MainCss != null)) {
                this.__Template_MainCss.InstantiateIn(@__ctrl);
            }
            else {
                global::System.Web.Mvc.ViewType @__ctrl1;
                @__ctrl1 = this.@__BuildControl__control5();
                global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));
                @__parser.AddParsedSubObject(@__ctrl1);
            }
            if ((this.__Template_MainCss == null)) {
                @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderMainCss));
            }
            return @__ctrl;
        }
        
        private void @__RenderMainCss(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n        \r\n        <link rel=\"Stylesheet\" type=\"text/css\" href=\"/Content/css/velvarel.css?v=");
            parameterContainer.Controls[0].RenderControl(@__w);
            @__w.Write(this.Model.CssAndJsVersion);
            @__w.Write("\" />\r\n    ");
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlLink @__BuildControl__control6() {
            global::System.Web.UI.HtmlControls.HtmlLink @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlLink();
            ((global::System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("rel", "Stylesheet");
            ((global::System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("type", "text/css");
            @__ctrl.Href = "http://ajax.googleapis.com/ajax/libs/jqueryui/1.8.12/themes/ui-lightness/jquery-ui.css";
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlLink @__BuildControl__control7() {
            global::System.Web.UI.HtmlControls.HtmlLink @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlLink();
            ((global::System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("rel", "Stylesheet");
            @__ctrl.Href = "/Content/css/ToolTip.include.css";
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlJavaScriptVariables() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.JavaScriptVariables = @__ctrl;
            @__ctrl.ID = "JavaScriptVariables";
            if ((this.ContentTemplates != null)) {
                this.__Template_JavaScriptVariables = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["JavaScriptVariables"]));
            }
            if ((this.__Template_JavaScriptVariables != null)) {
                this.__Template_JavaScriptVariables.InstantiateIn(@__ctrl);
            }
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlAdditionalHead() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.AdditionalHead = @__ctrl;
            @__ctrl.ID = "AdditionalHead";
            if ((this.ContentTemplates != null)) {
                this.__Template_AdditionalHead = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["AdditionalHead"]));
            }
            if ((this.__Template_AdditionalHead != null)) {
                this.__Template_AdditionalHead.InstantiateIn(@__ctrl);
            }
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlHead @__BuildControl__control2() {
            global::System.Web.UI.HtmlControls.HtmlHead @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlHead("head");
            global::System.Web.UI.HtmlControls.HtmlMeta @__ctrl1;
            @__ctrl1 = this.@__BuildControl__control3();
            global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__ctrl1);
            global::System.Web.UI.HtmlControls.HtmlTitle @__ctrl2;
            @__ctrl2 = this.@__BuildControl__control4();
            @__parser.AddParsedSubObject(@__ctrl2);
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl3;
            @__ctrl3 = this.@__BuildControlMainCss();
            @__parser.AddParsedSubObject(@__ctrl3);
            global::System.Web.UI.HtmlControls.HtmlLink @__ctrl4;
            @__ctrl4 = this.@__BuildControl__control6();
            @__parser.AddParsedSubObject(@__ctrl4);
            global::System.Web.UI.HtmlControls.HtmlLink @__ctrl5;
            @__ctrl5 = this.@__BuildControl__control7();
            @__parser.AddParsedSubObject(@__ctrl5);
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl6;
            @__ctrl6 = this.@__BuildControlJavaScriptVariables();
            @__parser.AddParsedSubObject(@__ctrl6);
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl7;
            @__ctrl7 = this.@__BuildControlAdditionalHead();
            @__parser.AddParsedSubObject(@__ctrl7);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
            return @__ctrl;
        }
        
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            parameterContainer.Controls[0].RenderControl(@__w);
            parameterContainer.Controls[1].RenderControl(@__w);
            parameterContainer.Controls[2].RenderControl(@__w);
            parameterContainer.Controls[3].RenderControl(@__w);
            this.WriteUTF8ResourceString(@__w, 0, 355, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Home);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.home:hove" +
                    "r, #homepage a.homeActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Home);

            @__w.Write("\") no-repeat scroll 0 -56px transparent; }\r\n        #navigation a.homeActive.d" +
                    "isabled { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Home);

            this.WriteUTF8ResourceString(@__w, 355, 377, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_General);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.general:hov" +
                    "er, #general a.generalActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_General);

            @__w.Write("\") repeat scroll 0 -56px transparent; }\r\n        #navigation a.generalActive." +
                    "disabled { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_General);

            this.WriteUTF8ResourceString(@__w, 732, 386, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Environment);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.environment:" +
                    "hover, #environment a.envActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Environment);

            @__w.Write("\") repeat scroll 0 -56px transparent; }\r\n        #navigation a.envActive.disab" +
                    "led { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Environment);

            this.WriteUTF8ResourceString(@__w, 1118, 368, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Folders);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.folders:hove" +
                    "r, #folder a.fldActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Folders);

            @__w.Write("\") repeat scroll 0 -56px transparent; }\r\n        #navigation a.fldActive.disa" +
                    "bled { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Folders);

            this.WriteUTF8ResourceString(@__w, 1486, 392, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Contribution);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.contribution" +
                    ":hover, #contribution a.contActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Contribution);

            @__w.Write("\") repeat scroll 0 -56px transparent; }\r\n        #navigation a.contActive.di" +
                    "sabled { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Contribution);

            this.WriteUTF8ResourceString(@__w, 1878, 375, true);
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Bandwidth);

            @__w.Write("\") no-repeat scroll 0 -28px transparent; }\r\n        #navigation a.bandwidth:ho" +
                    "ver, #bandwidth a.bwActive { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Bandwidth);

            @__w.Write("\") repeat scroll 0 -56px transparent; }\r\n        #navigation a.bwActive.disab" +
                    "led { background: url(\"");
@__w.Write(Velvarel.Node.Web.Resources.Resources.Image_Nav_Bandwidth);

            @__w.Write("\") repeat scroll 0 0 transparent; }\r\n    </style>\r\n    ");
            parameterContainer.Controls[4].RenderControl(@__w);
            @__w.Write("\r\n\r\n    <script type=\"text/javascript\">\r\n        var uiElement_Browse = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Browse);
            @__w.Write("\';\r\n        var uiElement_Cancel = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Cancel);
            @__w.Write("\';\r\n        var uiElement_CreateFolder = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_CreateFolder);
            @__w.Write("\';\r\n        var uiElement_Customer = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.Customer);
            @__w.Write("\';\r\n        var uiElement_Delete = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Delete);
            @__w.Write("\';\r\n        var uiElement_Device = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Device);
            @__w.Write("\';\r\n        var uiElement_Download = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Download);
            @__w.Write("\';\r\n        var uiElement_Edit = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Edit);
            @__w.Write("\';\r\n        var uiElement_Folder = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Folder);
            @__w.Write("\';\r\n        var uiElement_Ok = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.Ok);
            @__w.Write("\';\r\n        var uiElement_Select = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIElement_Select);
            @__w.Write("\';\r\n        var uiMessage_BandwidthPageMaxContributionErrorMessage = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_BandwidthPageMaxContributionErrorMessage);
            @__w.Write("\';\r\n        var uiMessage_CloudFolderNameLengthWarning = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_CloudFolderNameLengthWarning);
            @__w.Write("\';\r\n        var uiMessage_DirectoryExists = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_DirectoryExists);
            @__w.Write("\';\r\n        var uiMessage_ErrorDialogTitle = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_ErrorDialog);
            @__w.Write("\';\r\n        var uiMessage_NameOfDirectory = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_NameOfDirectory);
            @__w.Write("\';\r\n        var uiMessage_PleaseSelectFolder = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_PleaseSelectFolder);
            @__w.Write("\';\r\n        var uiMessage_SuccessDialogTitle = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_SuccessDialog);
            @__w.Write("\';\r\n        var uiMessage_UnsavedChanges = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_UnsavedChanges);
            @__w.Write("\';\r\n        var uiMessage_GeneralErrorMessage = \'");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.UIMessage_GeneralErrorMessage);
            @__w.Write("\';\r\n    </script>\r\n\r\n    ");
            parameterContainer.Controls[5].RenderControl(@__w);
            this.WriteUTF8ResourceString(@__w, 2253, 663, true);
@__w.Write(Model.CssAndJsVersion);

            @__w.Write("\"></script>\r\n    <script type=\"text/javascript\" src=\"/Content/js/tooltip.includ" +
                    "e.js\"></script>\r\n    ");
            
            #line 77 ".\Views\Shared\Site.Master"
if (!string.IsNullOrEmpty((string)ViewData["Message"])){
            
            #line default
            #line hidden

            @__w.Write("\r\n           <script type=\"text/javascript\">$(function () { $(\"#message\").dialog(); });</script>\r\n    ");

            
            #line 79 ".\Views\Shared\Site.Master"
}
            
            #line default
            #line hidden

            parameterContainer.Controls[6].RenderControl(@__w);
            @__w.Write("\r\n    <script type=\"text/javascript\">\r\n        jQuery.extend(jQuery.validator.message" +
                    "s, {\r\n            required: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Required);
            @__w.Write("\",\r\n            remote: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Remote);
            @__w.Write("\",\r\n            email: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Email);
            @__w.Write("\",\r\n            url: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Url);
            @__w.Write("\",\r\n            date: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Date);
            @__w.Write("\",\r\n            dateISO: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_DateISO);
            @__w.Write("\",\r\n            number: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Number);
            @__w.Write("\",\r\n            digits: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Digits);
            @__w.Write("\",\r\n            creditcard: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_CreditCard);
            @__w.Write("\",\r\n            equalTo: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_EqualTo);
            @__w.Write("\",\r\n            accept: \"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Accept);
            @__w.Write("\",\r\n            maxlength: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_MaxLength);
            @__w.Write("\"),\r\n            minlength: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_MinLength);
            @__w.Write("\"),\r\n            rangelength: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_RangeLength);
            @__w.Write("\"),\r\n            range: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Range);
            @__w.Write("\"),\r\n            max: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Max);
            @__w.Write("\"),\r\n            min: jQuery.validator.format(\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.ValidatorMessage_Min);
            @__w.Write("\")\r\n        });\r\n    </script>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlMainContent() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.MainContent = @__ctrl;
            @__ctrl.ID = "MainContent";
            if ((this.ContentTemplates != null)) {
                this.__Template_MainContent = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["MainContent"]));
            }
            if ((this.__Template_MainContent != null)) {
                this.__Template_MainContent.InstantiateIn(@__ctrl);
            }
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(global::ASP.views_shared_site_master @__ctrl) {
            global::System.Web.UI.HtmlControls.HtmlHead @__ctrl1;
            @__ctrl1 = this.@__BuildControl__control2();
            global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__ctrl1);
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl2;
            @__ctrl2 = this.@__BuildControlMainContent();
            @__parser.AddParsedSubObject(@__ctrl2);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control1));
        }
        
        private void @__Render__control1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR" +
                    "/xhtml1/DTD/xhtml1-strict.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r" +
                    "\n");
            parameterContainer.Controls[0].RenderControl(@__w);
            @__w.Write("\r\n<body class=\"velvarel\" id=\'");
            
            #line 62 ".\Views\Shared\Site.Master"
         @__w.Write(Model.PageName);
            
            #line default
            #line hidden

            @__w.Write("\'>\r\n    <div id=\"topleft\">\r\n    </div>\r\n    <div id=\"topright\">\r\n    </div>" +
                    "\r\n    <div id=\"header\">\r\n        <h1><img src=\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.Image_DeviceManager);
            @__w.Write("\" alt=\"");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.DeviceManager);
            @__w.Write("\" /></h1>\r\n        <a href=\"http://www.velvarel.com/\" target=\"_blank\">\r\n         " +
                    "   <img id=\"logo\" src=\"/Content/css/images/velvarel_logo.gif\" alt=\"Velvarel Lo" +
                    "go\" />\r\n        </a>\r\n        ");
            
            #line 70 ".\Views\Shared\Site.Master"
       if (!Model.ShowMinimalHeader)
        {
            
            #line default
            #line hidden

            @__w.Write("\r\n                <div id=\"cloudDash\">\r\n                    <a target=\"_blank\" " +
                    "href=\"");
            
            #line 72 ".\Views\Shared\Site.Master"
                      @__w.Write(Model == null ? "" : Model.CloudUrl);
            
            #line default
            #line hidden

            @__w.Write("\">");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.CloudDashboard);
            @__w.Write("</a>\r\n                </div>\r\n\r\n                <div id=\"navigation\">\r\n       " +
                    "             ");
            
            #line 76 ".\Views\Shared\Site.Master"
                       var i = 0;
            
            #line default
            #line hidden
            
            #line 77 ".\Views\Shared\Site.Master"
                     foreach (var tabs in Model.Tabs)
                    {
                        
            
            #line default
            #line hidden
            
            #line 79 ".\Views\Shared\Site.Master"
                       if (tabs.IsVisible)
                        {
            
            #line default
            #line hidden

            @__w.Write("\r\n                         <a href=\"");
            
            #line 81 ".\Views\Shared\Site.Master"
                              @__w.Write(tabs.Href);
            
            #line default
            #line hidden

            @__w.Write("\" class=\"");
            
            #line 81 ".\Views\Shared\Site.Master"
                                                  @__w.Write(tabs.ActiveClass + (i == 0 ? " first" : ""));
            
            #line default
            #line hidden

            @__w.Write(" ");
            
            #line 81 ".\Views\Shared\Site.Master"
                                                                                                       @__w.Write(tabs.Caption.Replace(" ", "-").ToLowerInvariant());
            
            #line default
            #line hidden

            
            #line 81 ".\Views\Shared\Site.Master"
                                                                                                                            if (!tabs.IsEnabled)
                        {
                        
            
            #line default
            #line hidden

            @__w.Write(" disabled");
            
            #line 81 ".\Views\Shared\Site.Master"
                                 }
            
            #line default
            #line hidden

            @__w.Write("\"><span>");
            
            #line 81 ".\Views\Shared\Site.Master"
                                                                                                                               @__w.Write(tabs.Caption);
            
            #line default
            #line hidden

            @__w.Write("</span></a>\r\n                    ");
            
            #line 82 ".\Views\Shared\Site.Master"
                        }
                        
            
            #line default
            #line hidden

            
            #line 83 ".\Views\Shared\Site.Master"
                        i++;
            
            #line default
            #line hidden

            
            #line 84 ".\Views\Shared\Site.Master"
                    }
            
            #line default
            #line hidden

            @__w.Write("\r\n                </div>\r\n                <div style=\"font-weight:bold; float:r" +
                    "ight; position:relative; top:-40px;\">\r\n                    <a id=\"logout\" h" +
                    "ref=\"/Home/Logout\">");
            @__w.Write(Velvarel.Node.Web.Resources.Resources.Logout);
            @__w.Write("</a>\r\n                </div>\r\n        ");
            
            #line 89 ".\Views\Shared\Site.Master"
        }
        else
        {
            
            #line default
            #line hidden

            @__w.Write("\r\n        <div id=\"border\" class=\"minimalBorder\"></div>\r\n        ");
            
            #line 92 ".\Views\Shared\Site.Master"
        }

            
            #line default
            #line hidden

            @__w.Write("\r\n    </div>\r\n    <div class=\"mainContent\">\r\n        ");
            
            #line 96 ".\Views\Shared\Site.Master"
     if (!string.IsNullOrEmpty((string)ViewData["Message"]))
    {
            
            #line default
            #line hidden

            @__w.Write("\r\n            <div id=\"message\" style=\"display: none;\">\r\n                ");
            
            #line 98 ".\Views\Shared\Site.Master"
           @__w.Write(ViewData["Message"]);
            
            #line default
            #line hidden

            @__w.Write("\r\n            </div>   \r\n        ");
            
            #line 100 ".\Views\Shared\Site.Master"
    }

            
            #line default
            #line hidden

            parameterContainer.Controls[1].RenderControl(@__w);
            @__w.Write("\r\n    </div>\r\n    <div id=\"copyVerInfo\">");
            
            #line 103 ".\Views\Shared\Site.Master"
                       @__w.Write(string.Format(Velvarel.Node.Web.Resources.Resources.AllRightsReserved, DateTime.Now.ToString("yyyy")));
            
            #line default
            #line hidden

            @__w.Write("</div>\r\n</body>\r\n</html>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(@__stringResource, 0);
            this.@__BuildControlTree(this);
        }
    }
}
#pragma warning restore 1591
