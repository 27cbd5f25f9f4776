/*
 * Renders the sync folder configuration page from a SyncViewModel inside the Site.Master layout.
 * __BuildControlTree sets the master page and registers three content templates: Title,
 * AdditionalHead and MainContent, each backed by a build method that installs a render delegate.
 * The head template writes stylesheet and script links and declares JavaScript globals from @_
 * values. Its document-ready script replays the model's folders and other nodes through
 * addSyncFolder and addOtherNode, then wires the folders form for an AJAX post. MainContent writes
 * two hidden popup forms and the folders form itself, or a disabled notice when IsSyncEnabled is
 * false.
 */
#pragma warning disable 1591

namespace ASP {
    #line 1 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
    using Velvarel.Node.Web.Resources;

    #line default
    #line hidden
    using Velvarel.Node.Web.Utility;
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
    /// Page handler for ~/Views/Configuration/Folders.aspx, typed to SyncViewModel, with session
    /// access through IRequiresSessionState and request dispatch through
    /// IHttpHandler.ProcessRequest.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_configuration_folders_aspx : System.Web.Mvc.ViewPage<Velvarel.Node.Web.Models.SyncViewModel>, System.Web.SessionState.IRequiresSessionState, IHttpHandler {
        
        /// <summary>
        /// Shared across instances. It becomes true once the first constructor has read the string
        /// resource and wrapped the dependency list, so that work is not repeated per request.
        /// </summary>
        static bool @__initialized;
        
        /// <summary>
        /// Result of ReadStringResource. FrameworkInitialize passes it to SetStringResourcePointer
        /// at offset 0 for every instance.
        /// </summary>
        static object @__stringResource;
        
        /// <summary>
        /// Wrapped list of the two files this page depends on. It is attached to each instance in
        /// FrameworkInitialize.
        /// </summary>
        static object @__fileDependencies;
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public views_configuration_folders_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Configuration/Folders.aspx";
            if ((global::ASP.views_configuration_folders_aspx.@__initialized == false)) {
                global::ASP.views_configuration_folders_aspx.@__stringResource = this.ReadStringResource();
                // The page and its master page are both listed, so a change to Site.Master is tied
                // to this page as well as to Folders.aspx itself.
                string[] dependencies = new string[2];
                dependencies[0] = "~/Views/Configuration/Folders.aspx";
                dependencies[1] = "~/Views/Shared/Site.Master";
                global::ASP.views_configuration_folders_aspx.@__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                global::ASP.views_configuration_folders_aspx.@__initialized = true;
            }
        }

        /// <summary>
        /// Direct cast of the request profile to DefaultProfile. It throws InvalidCastException if
        /// the profile object is of another type.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// Returns the HttpApplication serving the current request, read from Context on each
        /// access.
        /// </summary>
        protected System.Web.HttpApplication ApplicationInstance {
            get {
                return this.Context.ApplicationInstance;
            }
        }

        /// <summary>
        /// Builder for the "Title" content template. It creates no controls and only sets
        /// __RenderContent1 as the render delegate of the container it is given.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlContent1(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderContent1));
        }

        /// <summary>
        /// Writes the page title as two values joined by " - ". For example, "Home" and "Folders"
        /// give "Home - Folders".
        /// </summary>
        private void @__RenderContent1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n\t");
            
            #line 3 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
 __w.Write(@_.PageTitle_Index); 

            
            #line default
            #line hidden
            __w.Write(" - ");
            
            #line 3 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                         __w.Write(@_.Folders); 

            
            #line default
            #line hidden
            __w.Write("\r\n");
        }

        /// <summary>
        /// Builder for the "AdditionalHead" content template, which renders through
        /// __Render__control2.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControl__control2(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
        }

        /// <summary>
        /// Writes the head section in order: stylesheets, a script of global variables, the
        /// folders.include.js script, then a document-ready script. The globals are declared before
        /// folders.include.js is loaded, so they are already defined when that file runs.
        /// </summary>
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // The ?v= query carries Model.CssAndJsVersion. Changing the version changes the
            // stylesheet URL, so browsers request a fresh copy instead of reusing a cached one.
            __w.Write("\r\n    <link rel=\"Stylesheet\" type=\"text/css\" href=\"/Content/js/dynatree/skin/ui.dynatree.css\" />\r\n    <link rel=\"Stylesheet\" type=\"text/css\" href=\"/Content/css/folders.css?v=");
            
            #line 6 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                     __w.Write(Model.CssAndJsVersion);

            
            #line default
            #line hidden
            // Each value from here on is written between single quotes, so it becomes the body of
            // a JavaScript string literal assigned to a global variable.
            __w.Write("\" />\r\n\r\n    <script type=\"text/javascript\">\r\n        var syncDirectionImage_DownloadAndUpload = \'");
            
            #line 9 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                             __w.Write(@_.SyncDirectionImage_DownloadAndUpload);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var syncDirectionImage_Download = \'");
            
            #line 10 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                       __w.Write(@_.SyncDirectionImage_Download);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var syncDirectionTitle_DownloadAndUpload = \'");
            
            #line 11 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                              __w.Write(@_.SyncDirectionTitle_DownloadAndUpload);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var syncDirectionTitle_Download = \'");
            
            #line 12 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                        __w.Write(@_.SyncDirectionTitle_Download);

            
            #line default
            #line hidden
            // '#folderSubmitButton' is a jQuery id selector for the submit input written at the
            // end of MainContent. Renaming either one breaks the disable/enable calls in the ready
            // script.
            __w.Write("\';\r\n        var submitButtonId = \'#folderSubmitButton\';\r\n        var addLocalFolder = \'");
            
            #line 14 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                         __w.Write(@_.AddLocalFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var addCloudFolder = \'");
            
            #line 15 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                         __w.Write(@_.DownloadCloudFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var editLocalFolder = \'");
            
            #line 16 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                          __w.Write(@_.EditLocalFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var editCloudFolder = \'");
            
            #line 17 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                          __w.Write(@_.EditCloudFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_SelectCloudFolder = \'");
            
            #line 18 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                      __w.Write(@_.UIMessage_SelectCloudFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_SetBothLocalAndCloudFolder = \'");
            
            #line 19 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                   __w.Write(@_.UIMessage_SetBothLocalAndCloudFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_DuplcateCloudName = \'");
            
            #line 20 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                     __w.Write(@_.UIMessage_DuplcateCloudName);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_ConfirmRemoveFolder = \'");
            
            #line 21 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                       __w.Write(@_.UIMessage_ConfirmRemoveFolder);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_NoContribOverlap = \'");
            
            #line 22 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                    __w.Write(@_.UIMessage_NoContribOverlap);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_SyncNoOverlap = \'");
            
            #line 23 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                 __w.Write(@_.UIMessage_SyncNoOverlap);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_NoCloudFolders = \'");
            
            #line 24 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                  __w.Write(@_.UIMessage_NoCloudFolders);

            
            #line default
            #line hidden
            __w.Write("\';\r\n        var uiMessage_FolderAlreadyDownloading = \'");
            
            #line 25 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                             __w.Write(@_.UIMessage_FolderAlreadyDownloading);

            
            #line default
            #line hidden
            // contributionPath starts as an empty string and is overwritten only when
            // IsContribEnabled is true, so script reading it always finds a defined value.
            __w.Write("\';\r\n        var contributionPath = \'\';\r\n        ");
            
            #line 27 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
         if (Model.IsContribEnabled) { 

            
            #line default
            #line hidden
            __w.Write("\r\n            contributionPath = ");
            
            #line 28 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                          // The value from Html.SerializeToJS is written with no surrounding
                          // quotes, so its output is used as the whole JavaScript expression on
                          // the right of the assignment.
                          __w.Write(Html.SerializeToJS((object)Model.ContributionPath));

            
            #line default
            #line hidden
            __w.Write(";\r\n        ");
            
            #line 29 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
         } 

            
            #line default
            #line hidden
            // folders.include.js is loaded after the globals script and before the ready script.
            // That ready script calls functions such as createEmptyFolderObject, addSyncFolder and
            // addOtherNode, which this page does not define.
            __w.Write("\r\n    </script>\r\n    <script type=\"text/javascript\" src=\"/Content/js/folders.include.js?v=");
            
            #line 31 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                 __w.Write(Model.CssAndJsVersion);

            
            #line default
            #line hidden
            __w.Write("\"></script>\r\n\r\n    <script type=\"text/javascript\">\r\n        var thisNodeId = ");
            
            #line 33 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                     // NodeId is converted to a string before serialising, so thisNodeId is given
                     // as a JavaScript string value.
                     __w.Write(Html.SerializeToJS((object)Model.NodeId.ToString()));

            
            #line default
            #line hidden
            __w.Write(";\r\n        $(document).ready(function () {\r\n        ");
            
            #line 35 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
         // When IsOobe is false, the ready script starts by disabling the submit button. When it
         // is true, the button keeps the state it was rendered with.
         if (!Model.IsOobe) { 

            
            #line default
            #line hidden
            __w.Write("\r\n            disableButton(submitButtonId);\r\n        ");
            
            #line 37 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
         } 

            
            #line default
            #line hidden
            
            #line 38 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
     // Emits one JavaScript block per model folder, each building a folder object and passing it
     // to addSyncFolder. An empty Folders list emits no blocks, and a null one throws while
     // rendering.
     foreach(var folderModel in Model.Folders) { 

            
            #line default
            #line hidden
            __w.Write("\r\n                var folder = createEmptyFolderObject();\r\n                folder.Id = ");
            
            #line 40 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                       // Both folder.Id and folder.CloudFolderId below take the same
                       // FolderIdString value.
                       __w.Write(Html.SerializeToJS((object)folderModel.FolderIdString));

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.LocalFolder = ");
            
            #line 41 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                              __w.Write(Html.SerializeToJS((object)folderModel.LocalFolder));

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.CloudFolder = ");
            
            #line 42 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                               __w.Write(Html.SerializeToJS((object)folderModel.CloudFolder));

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.CloudFolderId = ");
            
            #line 43 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                 __w.Write(Html.SerializeToJS((object)folderModel.FolderIdString));

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.IsDownload = ");
            
            #line 44 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                              // The three flags are written as the literals true/false. C#
                              // bool.ToString yields "True"/"False", which JavaScript would not
                              // read as booleans.
                              __w.Write(folderModel.IsDownload ? "true" : "false");

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.ReadOnly = ");
            
            #line 45 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                             __w.Write(folderModel.ReadOnly ? "true" : "false");

            
            #line default
            #line hidden
            __w.Write(";\r\n                folder.VolumeSnapshots = ");
            
            #line 46 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                    __w.Write(folderModel.VolumeSnapshots ? "true" : "false");

            
            #line default
            #line hidden
            __w.Write(";\r\n                addSyncFolder(folder);\r\n            ");
            
            #line 48 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
     } 

            
            #line default
            #line hidden
            
            #line 49 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
     // Emits one block per other node. theFolders is reset to [] for each node, filled with one
     // {Name, Id} object per folder of that node, then passed to addOtherNode together with the
     // node's id, name and CustomerName.
     foreach(var nodeFolderModel in Model.NodeFoldersNodes) { 

            
            #line default
            #line hidden
            __w.Write("\r\n                    theFolders = [];\r\n                    ");
            
            #line 51 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                     foreach(var nodeFolderFolderModel in nodeFolderModel.Folders) { 

            
            #line default
            #line hidden
            __w.Write("\r\n                            theFolders.push({\r\n                                Name: ");
            
            #line 53 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                 __w.Write(Html.SerializeToJS((object)nodeFolderFolderModel.Name));

            
            #line default
            #line hidden
            __w.Write(",\r\n                                Id: ");
            
            #line 54 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                               // The folder Id is converted to a string before serialising,
                               // matching how thisNodeId and the node id are written.
                               __w.Write(Html.SerializeToJS((object)nodeFolderFolderModel.Id.ToString()));

            
            #line default
            #line hidden
            __w.Write("\r\n                            });\r\n                    ");
            
            #line 56 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                     }     

            
            #line default
            #line hidden
            __w.Write("\r\n                    addOtherNode(");
            
            #line 57 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                          __w.Write(Html.SerializeToJS((object)nodeFolderModel.Id.ToString()));

            
            #line default
            #line hidden
            __w.Write(", ");
            
            #line 57 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                      __w.Write(Html.SerializeToJS((object)nodeFolderModel.Name));

            
            #line default
            #line hidden
            __w.Write(", ");
            
            #line 57 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                             __w.Write(Html.SerializeToJS((object)nodeFolderModel.CustomerName));

            
            #line default
            #line hidden
            __w.Write(", theFolders);\r\n            ");
            
            #line 58 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
         } 

            
            #line default
            #line hidden
            // Wires #foldersForm through ajaxForm. beforeSubmit shows a blocking overlay with a
            // processing message and disables the submit button, so the form cannot be sent twice
            // while a post is in flight.
            __w.Write("\r\n            \r\n            $(\'#foldersForm\').ajaxForm({\r\n                beforeSubmit: function () {\r\n                    $.blockUI({\r\n                        message: \'");
            
            #line 62 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                    __w.Write(@_.UIMessage_Processing);

            
            #line default
            #line hidden
            // Verbatim string, so its line breaks and indentation are written into the script
            // unchanged. The statusCode map handles status 0 by unblocking, re-enabling the button
            // and showing an alert.
            __w.Write(@"' });
                    disableButton(submitButtonId);
                },
                statusCode: {
                    0: function()
                    {
                        $.unblockUI();
                        enableButton(submitButtonId);
                        alert('");
            
            #line 68 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                          __w.Write(@_.Ok);

            
            #line default
            #line hidden
            // On status 200, the UI is unblocked and the button re-enabled. A response with a
            // message opens a 490-wide modal whose ok button receives response.status; a response
            // without one redirects the browser to response.url.
            __w.Write("');\r\n                    },\r\n                    200: function(response, statusText, xhr, form)\r\n                    {\r\n                        $.unblockUI();\r\n                        enableButton(submitButtonId);\r\n                        if (response.message) {\r\n                            OpenModalDialog(response.message, 490).addClass(\'basicDialog\');\r\n                            wireVelvarelButton(\'okButton\', \'");
            
            #line 76 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                       __w.Write(@_.Ok);

            
            #line default
            #line hidden
            __w.Write("\', response.status);\r\n                    }\r\n                    else {\r\n                        ResponseRedirect(response.url);\r\n                    }\r\n                }\r\n                }\r\n            });\r\n        });\r\n    </script>\r\n");
        }

        /// <summary>
        /// Builder for the "MainContent" content template, which renders through __RenderContent2.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlContent2(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderContent2));
        }

        /// <summary>
        /// Writes the hidden addLocalFolder and addCloudFolder popup forms first, then the folders
        /// form. Both popups use the same class names (localFolder, cloudFolder, volumeSnapshots),
        /// so the two forms are told apart only by their container ids.
        /// </summary>
        private void @__RenderContent2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n    <!-- AddFolder Form -->\r\n    <div id=\"addLocalFolder\" style=\"display: none;\">\r\n        <div class=\"popupFormContent\">\r\n            <input style=\"display: none;\" type=\"checkbox\" class=\"volumeSnapshots\" />\r\n            <div class=\"row\">\r\n                <div>");
            
            #line 116 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
        __w.Write(@_.LocalFolder);

            
            #line default
            #line hidden
            __w.Write(" <img src=\"/Content/images/HelpBalloon.gif\" class=\"moreInfo\" data-tooltip=\"");
            
            #line 116 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                                                      __w.Write(@_.MoreInfo_SyncLocalFolder);

            
            #line default
            #line hidden
            __w.Write("\" /></div>\r\n            <input type=\"text\" class=\"localFolder\" readonly=\"readonly\" />\r\n            <button id=\"browseForLocalFolder\" class=\"button\">");
            
            #line 118 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                __w.Write(@_.Browse);

            
            #line default
            #line hidden
            __w.Write("</button>\r\n        </div>\r\n        <div class=\"row\">\r\n            <div>");
            
            #line 121 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
        __w.Write(@_.CloudFolder);

            
            #line default
            #line hidden
            __w.Write(" <img src=\"/Content/images/HelpBalloon.gif\" class=\"moreInfo\" data-tooltip=\"");
            
            #line 121 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                                                       __w.Write(@_.MoreInfo_SyncCloudFolder);

            
            #line default
            #line hidden
            // In the local-folder popup the cloud folder name is typed in, up to 100 characters.
            // In the cloud-folder popup below it is readonly, paired with a hidden cloudFolderId
            // input.
            __w.Write("\" /></div>\r\n            <input type=\"text\" class=\"cloudFolder\" maxlength=\"100\" />\r\n        </div>\r\n        <div class=\"row\" style=\"display: none;\">\r\n            <input type=\"hidden\" class=\"volumeSnapshots\" value=\"False\" />\r\n            ");
            
            #line 125 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
           __w.Write(@_.EnableVolumeSnapShots);

            
            #line default
            #line hidden
            __w.Write("\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<div id=\"addCloudFolder\" style=\"display: none;\">\r\n    <div class=\"popupFormContent\">\r\n        <input style=\"display: none;\" type=\"checkbox\" class=\"volumeSnapshots\" />\r\n        <div class=\"row\">\r\n            <div>");
            
            #line 134 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
        __w.Write(@_.CloudFolder);

            
            #line default
            #line hidden
            __w.Write(" <img src=\"/Content/images/HelpBalloon.gif\" class=\"moreInfo\" data-tooltip=\"");
            
            #line 134 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                                                    __w.Write(@_.MoreInfo_SyncSelectCloudFolder);

            
            #line default
            #line hidden
            __w.Write("\" /></div>\r\n            <input type=\"text\" class=\"cloudFolder\" readonly=\"readonly\" />\r\n            <input type=\"hidden\" class=\"cloudFolderId\" />\r\n            <button id=\"browseForCloudFolder\" class=\"button\">");
            
            #line 137 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                __w.Write(@_.Browse);

            
            #line default
            #line hidden
            __w.Write("</button>\r\n        </div>\r\n        <div class=\"row\">\r\n            <div>");
            
            #line 140 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
        __w.Write(@_.LocalFolder);

            
            #line default
            #line hidden
            __w.Write(" <img src=\"/Content/images/HelpBalloon.gif\" class=\"moreInfo\" data-tooltip=\"");
            
            #line 140 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                                                      __w.Write(@_.MoreInfo_SyncLocalFolder);

            
            #line default
            #line hidden
            __w.Write("\" /></div>\r\n            <input type=\"text\" class=\"localFolder\" readonly=\"readonly\" />\r\n            <button id=\"browseForCloudLocalFolder\" class=\"button\">");
            
            #line 142 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                    __w.Write(@_.Browse);

            
            #line default
            #line hidden
            // Only the cloud-folder popup carries the readOnly checkbox. The local-folder popup
            // instead has a hidden volumeSnapshots input with value "False".
            __w.Write("</button>\r\n        </div>\r\n        <div class=\"row\">\r\n            <input type=\"checkbox\" class=\"readOnly\" />\r\n            ");
            
            #line 145 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
           __w.Write(@_.MakeFolderReadOnly);

            
            #line default
            #line hidden
            // The form's action posts to /Configuration/PostFolders. The ajaxForm wiring in the
            // head script sends it through AJAX and handles the response there.
            __w.Write("\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    <!-- End AddCloudFolder Form -->\r\n<form id=\"foldersForm\" action=\"/Configuration/PostFolders\" method=\"post\">\r\n    <h2>");
            __w.Write(@_.Folders_Title);
            __w.Write("</h2>\r\n        ");

            
            #line 150 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
 // When sync is disabled, the folder table and add buttons are not written. Instead,
 // SyncIsDisabled is formatted with an anchor to /Configuration/General inserted at its {0}
 // placeholder.
 if (!Model.IsSyncEnabled) { 

            
            #line default
            #line hidden
            __w.Write("\r\n           <h4>");

            
            #line 152 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
  __w.Write(string.Format(@_.SyncIsDisabled, string.Format("<a href=\"/Configuration/General\">{0}</a>", @_.General))); 

            
            #line default
            #line hidden
            __w.Write("</h4>\r\n        ");

            
            #line 153 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
} else { 

            
            #line default
            #line hidden
            // In the enabled branch the table body is left empty. Folder data reaches the page
            // only through the addSyncFolder calls in the head script, not as server-written rows.
            __w.Write("\r\n                <div id=\"syncConfig\">\r\n                    <div id=\"syncDisableOverlay\" style=\"display: none;\">Disabled</div>\r\n                    <fieldset id=\"syncFolders\" class=\"lightBlueFieldset\">\r\n                        <legend>");

            
            #line 157 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                   __w.Write(@_.SyncFolders);

            
            #line default
            #line hidden
            __w.Write(":</legend>\r\n                        <!-- thisisnotadiv required to \"hack\" IE’s fieldset bug -->\r\n                        <div id=\"syncFolderList\" class=\"thisisnotadiv\">\r\n                          <div>\r\n                            <p class=\"description\">");

            
            #line 160 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                     __w.Write(@_.Folders_Intro);

            
            #line default
            #line hidden
            __w.Write("</p>\r\n                            <table id=\"folderList\">\r\n                                <thead>\r\n                                    <tr>\r\n                                        <th class=\"column localFolder\">");

            
            #line 163 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                              __w.Write(@_.LocalFolder);

            
            #line default
            #line hidden
            __w.Write("</th>\r\n                                        <th class=\"column folderType\"></th>\r\n                                        <th class=\"column cloudFolder\">");

            
            #line 165 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                          __w.Write(@_.CloudFolder);

            
            #line default
            #line hidden
            __w.Write("</th>\r\n                                        <th class=\"column controls\">");

            
            #line 166 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                       __w.Write(@_.Actions);

            
            #line default
            #line hidden
            __w.Write("</th>\r\n                            </tr>\r\n                        </thead>\r\n                        <tbody>\r\n                        </tbody>\r\n                    </table>\r\n                  </div>\r\n                </div>\r\n                <div id=\"syncMask\" style=\"display: none;\"></div>\r\n            </fieldset>\r\n        </div>\r\n        <div id=\"paneMask\">\r\n            <!--Beginning of right shifted box-->\r\n            <div class=\"fixed flexItem\">\r\n                <button id=\"addLocalFolderButton\" class=\"button\">");

            
            #line 184 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                // The two buttons carry the ids addLocalFolderButton
                                                // and addCloudFolderButton. Their labels come from
                                                // @_, but no click handling is written on this page.
                                                __w.Write(@_.AddLocalFolderToSyncWithCloud);

            
            #line default
            #line hidden
            __w.Write("</button>\r\n                        <button id=\"addCloudFolderButton\" class=\"button\">");

            
            #line 185 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                          __w.Write(@_.DownloadCloudFolder);

            
            #line default
            #line hidden
            __w.Write("</button>\r\n                    </div>\r\n                </div>\r\n        ");

            
            #line 187 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
} 

            
            #line default
            #line hidden
            // Written in both branches, after the if/else, before the footer.
            __w.Write("\r\n    </div>\r\n    <!--End right shifted box-->\r\n\r\n    <div id=\"footerStats\">\r\n        ");

            
            #line 192 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
   // Renders the FooterStats partial with the same SyncViewModel, between the opening of
   // footerStats and the footerRight block.
   Html.RenderPartial("FooterStats", Model); 

            
            #line default
            #line hidden
            __w.Write("\r\n        <div id=\"footerRight\">\r\n            <!--This will be a Submit button for the form-->\r\n            <input id=\"folderSubmitButton\" class=\"button\" type=\"submit\" value=\"");

            
            #line 194 "C:\Dev\Sites50\Web\Views\Configuration\Folders.aspx"
                                                                                     // ButtonLabel is written straight into the submit
                                                                                     // input's value attribute, so the same model
                                                                                     // property sets the button text in both the OOBE and
                                                                                     // the regular case.
                                                                                     __w.Write(Model.ButtonLabel);

            
            #line default
            #line hidden
            __w.Write("\" />\r\n        </div>\r\n    </div>\r\n    <!--End form-->\r\n</form>\r\n");
        }

        /// <summary>
        /// Clears the title and sets Site.Master as the master page before registering the
        /// templates. Each AddContentTemplate key must match a content placeholder id in
        /// Site.Master, or that section is not placed. The three literal controls hold the
        /// whitespace around the content blocks.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(views_configuration_folders_aspx @__ctrl) {
            @__ctrl.Title = "";
            @__ctrl.MasterPageFile = "~/Views/Shared/Site.Master";
            this.InitializeCulture();
            this.AddContentTemplate("Title", new System.Web.UI.CompiledTemplateBuilder(this.@__BuildControlContent1));
            this.AddContentTemplate("AdditionalHead", new System.Web.UI.CompiledTemplateBuilder(this.@__BuildControl__control2));
            this.AddContentTemplate("MainContent", new System.Web.UI.CompiledTemplateBuilder(this.@__BuildControlContent2));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
        }
        
        /// <summary>
        /// Base setup runs first, then the shared string resource is attached, then
        /// __BuildControlTree sets the master page and templates, and finally the two file
        /// dependencies from the constructor are added.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(global::ASP.views_configuration_folders_aspx.@__stringResource, 0);
            @__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_configuration_folders_aspx.@__fileDependencies);
        }
        
        /// <summary>
        /// Returns a fixed constant for this page type instead of computing one.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            return 1563099246;
        }
        
        /// <summary>
        /// IHttpHandler entry point. FrameworkInitialize, master page merging and rendering all run
        /// inside the base ProcessRequest.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public virtual void ProcessRequest(HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}

#pragma warning restore 1591
