namespace System.Web.Compilation
{
    /// <summary>
    /// The control builder Site.Master names: a master page's file-level builder (the views are precompiled, so it parses nothing here).
    /// </summary>
    internal class TemplateControlBuilder : System.Web.UI.FileLevelMasterPageControlBuilder
    {
    }
}
