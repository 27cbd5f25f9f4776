/*
 * Describes one page tab. Href returns "#" unless IsEnabled is true, so a disabled tab links
 * nowhere, and the stored link also starts as "#".
 */
namespace Velvarel.Node.Web.Models
{
    public class PageTabModel
    {
        public string Caption { get; set; }
        public string ActiveClass { get; set; }
        public string Href
        {
            get { return IsEnabled ? _href : "#"; }
            set { _href = value; }
        }
        private string _href = "#";
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public int DependsOnStep { get; set; }
    }
}
