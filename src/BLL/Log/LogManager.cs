using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using EDMs;

namespace BLL.Log
{
    /// <summary>
    /// Writes the audit log (tbl_Logs): who did what, from where, and with what result.
    /// </summary>
    public partial class LogManager
    {
        public static LogManager Instance { get; } = new LogManager();

        /// <summary>
        /// Where a request came from: the fields every log row carries.
        /// </summary>
        public class RouteInfo
        {
            public string username { get; set; }
            public string agent { get; set; }
            public string ip { get; set; }
            public string path { get; set; }
            public string method { get; set; }
            public int port { get; set; }
            public string query { get; set; }

            /// <summary>
            /// Ties a sign-in to the user, browser and address it was made from.
            /// </summary>
            public string GetHash()
            {
                using (var sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(username + "|" + agent + "|" + ip)));
            }
        }

        public static RouteInfo GetRouteInfo(ApiController controller)
        {
            var request = controller.Request;
            return new RouteInfo
            {
                username = controller.User?.Identity?.Name,
                agent = request?.Headers?.UserAgent?.ToString(),
                ip = Web.WebApiConfig.GetClientIp(request),
                path = request?.RequestUri?.AbsolutePath,
                method = request?.Method?.Method,
                port = request?.RequestUri?.Port ?? 0,
                query = request?.RequestUri?.Query
            };
        }

        public static RouteInfo GetRouteInfo(System.Web.Mvc.Controller controller)
        {
            var request = controller.Request;
            return new RouteInfo
            {
                username = controller.User?.Identity?.Name,
                agent = request?.UserAgent,
                ip = request?.UserHostAddress,
                path = request?.Url?.AbsolutePath,
                method = request?.HttpMethod,
                port = request?.Url?.Port ?? 0,
                query = request?.Url?.Query
            };
        }

        public Task Log(string username, string agent, string ip, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(new RouteInfo { username = username, agent = agent, ip = ip }, subject, operation, result,
                entityType, detail);
        }

        public Task Log(ApiController controller, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(GetRouteInfo(controller), subject, operation, result, entityType, detail);
        }

        public Task Log(RouteInfo route, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(route, subject, operation, result, entityType, detail);
        }

        public Task LogAsync(ApiController controller, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(GetRouteInfo(controller), subject, operation, result, entityType, detail);
        }

        /// <summary>
        /// Writes the row before returning (the task is already finished): under Mono, code that
        /// resumes after an await on another thread has no HttpContext.Current, and callers read
        /// it after logging.
        /// </summary>
        public Task LogAsync(RouteInfo route, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            var now = DateTime.Now;
            try
            {
                using (var db = new DashboardAppDataEntities())
                {
                    db.tbl_Logs.Add(new tbl_Logs
                    {
                        Date = now.Date,
                        Time = now.TimeOfDay,
                        Username = route?.username,
                        ClientIp = route?.ip,
                        ClientAgent = route?.agent,
                        Subject = subject,
                        Operation = operation,
                        ResultCode = result,
                        EntityType = entityType,
                        Detail = detail
                    });
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
            return Task.CompletedTask;
        }
    }
}
