/*
 * Sets up MVC routing: axd handler requests are ignored, one fixed login path is mapped, and then
 * a conventional controller/action/id route.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Web
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // This route is registered before Default because routes match in order; otherwise
            // login/cas would parse as controller login, action cas.
            routes.MapRoute(
                "Default1","login/cas",
                new { controller = "Account", action = "LoginCas" }
            );

            // An empty path lands on Solmerio/Index.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Solmerio", action = "Index", id = UrlParameter.Optional });
        }

    }
}
