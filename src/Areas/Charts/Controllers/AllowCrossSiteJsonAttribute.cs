/*
 * Action filter that adds an Access-Control-Allow-Origin header naming one fixed local origin to
 * the response, before the decorated action runs.
 */
using System.Web;
using System.Web.Mvc;

namespace Web.Areas.Charts.Controllers
{
    public class AllowCrossSiteJsonAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.RequestContext.HttpContext.Response.AddHeader("Access-Control-Allow-Origin", "http://127.0.0.1:8080");
            base.OnActionExecuting(filterContext);
        }
    }
}
