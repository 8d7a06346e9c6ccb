using System.Web.Mvc;

namespace BLL.Log
{
    /// <summary>
    /// Writes a log row for each call of an MVC action: the controller as subject, the action as
    /// operation, and Ok or Failed (with the error message) as result.
    /// </summary>
    public class LogAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var controller = filterContext.Controller as Controller;
            if (controller == null)
                return;
            var failed = filterContext.Exception != null;
            LogManager.Instance.LogAsync(LogManager.GetRouteInfo(controller),
                filterContext.ActionDescriptor.ControllerDescriptor.ControllerName,
                filterContext.ActionDescriptor.ActionName,
                failed ? "Failed" : "Ok", null, failed ? filterContext.Exception.Message : null);
        }
    }
}
