using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BLL.Log
{
    public partial class LogManager
    {
        /// <summary>
        /// Logs from an MVC page controller.
        /// </summary>
        public Task Log(System.Web.Mvc.Controller controller, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(GetRouteInfo(controller), subject, operation, result, entityType, detail);
        }

        /// <summary>
        /// Logs an item as JSON; with old, the detail holds both the item and what it was before.
        /// </summary>
        public Task Log(RouteInfo route, string subject, string operation, string result,
            string entityType, object detail, object old = null)
        {
            var json = JsonConvert.SerializeObject(old == null ? detail : new { value = detail, old },
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            return LogAsync(route, subject, operation, result, entityType, json);
        }
    }
}
