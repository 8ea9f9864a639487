/*
 * Renders the default Index view, which the default route sends the root path to.
 */
using System.Web.Mvc;

namespace EnterpriseIQ.Web.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
