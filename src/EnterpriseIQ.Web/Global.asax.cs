/*
 * Registers URL routing once at application start, so that request paths resolve to MVC controller
 * actions.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace EnterpriseIQ.Web
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // An empty path resolves to Home/Index, and /Account resolves to Account/Index.
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
