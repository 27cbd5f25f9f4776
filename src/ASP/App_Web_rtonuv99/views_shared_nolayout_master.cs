/*
 * A master page whose only content is one placeholder, MainContent. Building its tree creates the
 * placeholder, fills it from the content page's "MainContent" template when one was supplied, and
 * adds it as the master's only child. FrameworkInitialize starts that build after the base setup.
 */
namespace ASP {
    using System.Web.Mvc;
    
    
    public class views_shared_nolayout_master : System.Web.Mvc.ViewMasterPage {
        
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
        
        private global::System.Web.UI.ITemplate __Template_MainContent;
        
        [System.Diagnostics.DebuggerNonUserCode]
        public views_shared_nolayout_master() {
            this.AppRelativeVirtualPath = "~/Views/Shared/NoLayout.Master";
            // Registers the placeholder name when the master is constructed, before
            // FrameworkInitialize builds any controls.
            this.ContentPlaceHolders.Add("maincontent");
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
        private global::System.Web.UI.WebControls.ContentPlaceHolder @__BuildControlMainContent() {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.ContentPlaceHolder();
            this.MainContent = @__ctrl;
            @__ctrl.ID = "MainContent";
            // With no content templates the field keeps whatever the Template_MainContent setter
            // last stored.
            if ((this.ContentTemplates != null)) {
                this.__Template_MainContent = ((global::System.Web.UI.ITemplate)(this.ContentTemplates["MainContent"]));
            }
            // With no template the placeholder stays empty, and nothing is written into it.
            if ((this.__Template_MainContent != null)) {
                this.__Template_MainContent.InstantiateIn(@__ctrl);
            }
            return @__ctrl;
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(global::ASP.views_shared_nolayout_master @__ctrl) {
            global::System.Web.UI.WebControls.ContentPlaceHolder @__ctrl1;
            @__ctrl1 = this.@__BuildControlMainContent();
            global::System.Web.UI.IParserAccessor @__parser = ((global::System.Web.UI.IParserAccessor)(@__ctrl));
            // Adding the placeholder through the parser accessor makes it the master's only child
            // control.
            @__parser.AddParsedSubObject(@__ctrl1);
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.@__BuildControlTree(this);
        }
    }
}
