/*
 * Serves the error page view with a fixed message passed through ViewData.
 */
using System.Web.Mvc;

namespace Velvarel.Node.Web.Controllers
{
    [HandleError]
    public class ErrorController : Controller
    {
        public ActionResult Index()
        {
            ViewData["Message"] = "Welcome to the Velvarel Local Dashboard";

            return View();
        }
    }
}
