using System;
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

        private Configuration.Log.Model settings;

        /// <summary>
        /// The audit log's settings (tbl_Settings.Log), read once until refreshSettings.
        /// </summary>
        public Configuration.Log.Model Settings
        {
            get
            {
                if (settings == null)
                    refreshSettings();
                return settings;
            }
        }

        /// <summary>
        /// Reads the audit log's settings again after they are saved.
        /// </summary>
        public void refreshSettings()
        {
            using (var db = new DashboardAppDataEntities())
                settings = Configuration.Log.Model.Decode(BLL.Process.Settings.GetSettings(db).Log);
        }

        /// <summary>
        /// Base64 SHA-256 of the row's fields (Date|Time|Username|ClientIp|ClientAgent|Subject|
        /// Operation|ResultCode|EntityType|Detail), kept in Sign.
        /// </summary>
        public string CalcSign(tbl_Logs row)
        {
            return Security.Integrity.Hash(row.Date?.ToString("yyyy-MM-dd"), row.Time?.ToString(@"hh\:mm\:ss"), row.Username,
                row.ClientIp, row.ClientAgent, row.Subject, row.Operation, row.ResultCode, row.EntityType, row.Detail);
        }

        /// <summary>
        /// True when the row's Sign matches its fields (it wasn't changed outside the program).
        /// </summary>
        public bool CheckSign(tbl_Logs row)
        {
            return row.Sign == CalcSign(row);
        }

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
                return Security.Integrity.Hash(username, agent, ip);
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

        /// <summary>
        /// Logs with a detail and the data before the change (added to the detail when given).
        /// </summary>
        public Task Log(ApiController controller, string subject, string operation, string result,
            string entityType, string detail, string previous)
        {
            return LogAsync(GetRouteInfo(controller), subject, operation, result, entityType, previous == null ? detail : detail + " " + previous);
        }

        public Task Log(RouteInfo route, string subject, string operation, string result,
            string entityType = null, string detail = null)
        {
            return LogAsync(route, subject, operation, result, entityType, detail);
        }

        /// <summary>
        /// Logs with a detail object written as JSON.
        /// </summary>
        public Task Log(RouteInfo route, string subject, string operation, string result,
            string entityType, object detail)
        {
            return LogAsync(route, subject, operation, result, entityType, Newtonsoft.Json.JsonConvert.SerializeObject(detail));
        }

        /// <summary>
        /// Logs for an MVC action: routename as subject, method as operation, text as entity and
        /// data as detail.
        /// </summary>
        public Task LogAsync(System.Web.Mvc.Controller controller, string routename, string method, string result,
            string text = null, string data = null)
        {
            return LogAsync(GetRouteInfo(controller), routename, method, result, text, data);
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
                    var row = db.tbl_Logs.Add(new tbl_Logs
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
                    row.Sign = CalcSign(row);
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
