/*
 * Holds one private static factory method per page type. Each method creates a new instance of its
 * page class and returns it as object, so callers need no compile-time reference to the concrete
 * page type.
 */
namespace __ASP { 
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    
    
    internal class FastObjectFactory_app_web_3m8clxlz {
        
        /// <summary>
        /// Private and empty, so no instance of the factory can be created.
        /// </summary>
        private FastObjectFactory_app_web_3m8clxlz() {
        }
        
        private static object Create_ASP_views_configuration_networksettings_aspx() {
            return new ASP.views_configuration_networksettings_aspx();
        }

        private static object Create_ASP_views_configuration_contributionsettings_aspx() {
            return new ASP.views_configuration_contributionsettings_aspx();
        }

        private static object Create_ASP_views_configuration_footerstats_aspx() {
            return new ASP.views_configuration_footerstats_aspx();
        }

        private static object Create_ASP_views_configuration_environment_aspx() {
            return new ASP.views_configuration_environment_aspx();
        }

        private static object Create_ASP_views_configuration_configurationsummary_aspx() {
            return new ASP.views_configuration_configurationsummary_aspx();
        }

        private static object Create_ASP_views_configuration_folders_aspx() {
            return new ASP.views_configuration_folders_aspx();
        }

        /// <summary>
        /// Creates the general configuration page from General.cs. Its constructor fills that
        /// page's shared static cache on first use.
        /// </summary>
        private static object Create_ASP_views_configuration_general_aspx() {
            return new ASP.views_configuration_general_aspx();
        }
    }
}
