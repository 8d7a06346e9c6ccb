/*
 * Configures the Web API pipeline and defines the parts it plugs in. Register maps routes and
 * requires authorization on every action. It adds an exception filter that logs failures and
 * returns a JSON error body, and a message handler that logs each request's start and end with
 * timing. It also hides framework error details and swaps in a global exception logger and
 * handler. GetClientIp supplies the caller address to both logging paths. An anti-forgery
 * authorization attribute is defined here but is not registered by Register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Helpers;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Tracing;
using BLL;
using BLL.ApplicationLicense;
using BLL.Cms;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Setting;
using Newtonsoft.Json;

namespace Web
{
    public static partial class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            // The template requires an action segment, so api/chartdata/getdata yields the
            // controller and action route values that the logging code later reads.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
#pragma warning disable 612, 618
            // Every action now needs an authenticated principal unless it opts out, for example
            // with AllowAnonymous.
            config.Filters.Add(new AuthorizeAttribute());
            config.Filters.Add(new UnhandledExceptionFilter());
            // Message handlers run ahead of filters and the controller, so a request is logged
            // even when it later fails authorization or throws.
            config.MessageHandlers.Add(new LogRequestAndResponseHandler());
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Never;
            // The logger sends each exception it receives to Debugger.LogException, and the
            // handler swaps the result for a generic 500 body.
            config.Services.Replace(typeof(IExceptionLogger), new GlobalErrorLogger());
            config.Services.Replace(typeof(IExceptionHandler), new GlobalErrorHandler());
        }

        /// <summary>
        /// Reads the caller address from the ASP.NET context that web hosting stores under
        /// MS_HttpContext. It returns null when the request is null or lacks that property, as
        /// under self-hosting.
        /// </summary>
        public static string GetClientIp(HttpRequestMessage request)
        {
            if (request?.Properties?.ContainsKey("MS_HttpContext") ?? false)
            {
                return ((System.Web.HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            else
            {
                return null;
            }
        }

        public class UnhandledExceptionFilter : ExceptionFilterAttribute
        {
            /// <summary>
            /// This is the JSON body sent on failure; stackTrace stays null unless the debug app
            /// setting is true.
            /// </summary>
            public class Response
            {
                public string title { get; set; }
                public string desc { get; set; }
                public bool forceSignout { get; set; }
                public int type { get; set; }
                public string stackTrace { get; set; }
            }
            public override Task OnExceptionAsync(HttpActionExecutedContext actionExecutedContext,
                CancellationToken cancellationToken)
            {
                return base.OnExceptionAsync(actionExecutedContext, cancellationToken);
            }
            /// <summary>
            /// Logs the failure, then replaces the action's outcome with a 500 response carrying a
            /// Response body.
            /// </summary>
            public override void OnException(HttpActionExecutedContext context)
            {
                // A missing debug setting counts as false, while a value bool.Parse cannot read
                // throws here.
                var dbgStackTrace = bool.Parse((System.Configuration.ConfigurationManager.AppSettings["debug"]
                    ?? "false"));
                var ex = context.Exception;
                string title;
                string desc;
                string stackTrace;
                bool forceSignout = false;
                int type = 0;
                {
                    var username = context?.Request?.GetRequestContext()?.Principal.Identity.Name;
                    var agent = context?.Request?.Headers?.UserAgent.ToString();
                    var ip = GetClientIp(context?.Request);
                    var actionName =
                        context?.Request?.GetRequestContext()?.RouteData.Values["action"].ToString();
                    var controllerName =
                        context?.Request?.GetRequestContext()?.RouteData.Values["controller"].ToString();
                    // Only the first letter is upper-cased, so "chartdata" logs as "Chartdata"; an
                    // empty action or controller name throws here.
                    actionName = actionName.First().ToString().ToUpper() + actionName.Substring(1);
                    controllerName = controllerName.First().ToString().ToUpper() + controllerName.Substring(1);
                    LogManager.Instance.Log(username, agent, ip
                        , controllerName, actionName, "Failed", ex.Message, ex.StackTrace
                    );
                }
                Debugger.LogException(ex);
                // A SadafException supplies its own title, description, sign-out flag and type.
                // Any other exception gets a fixed title, its message as the description, and type
                // 0.
                if (ex is SadafException)
                {
                    var cx = (SadafException)ex;
                    title = cx.title;
                    forceSignout = cx.forceSignout;
                    desc = cx.desc;
                    stackTrace = dbgStackTrace ? cx.StackTrace.ToString() : null;
                    type = cx.type;
                }
                else
                {
                    title = "اشکال در روند اجرای برنامه";
                    desc = ex.Message;
                    stackTrace = dbgStackTrace ? ex.StackTrace.ToString() : null;
                }
                // The status is 500 whichever branch ran.
                context.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                context.Response.Content = new ObjectContent<Response>(
                    new Response
                    {
                        title = title,
                        desc = desc,
                        type = type,
                        forceSignout = forceSignout,
                        stackTrace = stackTrace
                    }, new JsonMediaTypeFormatter(), "application/json");
            }
        }



        /// <summary>
        /// Use this for Web API druing development if you do not want to see 
        /// custom error message for HTTP status code 500
        /// </summary>
        public class MyApiControllerActionInvoker : ApiControllerActionInvoker
        {
            /// <summary>
            /// Replaces a task only if it has already faulted when checked, returning a plain-text
            /// 500 with the innermost exception's message. A task that is still running, or that
            /// finished normally, is returned as is.
            /// </summary>
            public override Task<HttpResponseMessage> InvokeActionAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                var result = base.InvokeActionAsync(actionContext, cancellationToken);

                if (result.Exception != null && result.Exception.GetBaseException() != null)
                {
                    var baseException = result.Exception.GetBaseException();

                    return Task.Run<HttpResponseMessage>(() =>
                        new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        {
                            Content = new StringContent(baseException.Message),
                            ReasonPhrase = "Critical Error"
                        });
                }

                return result;
            }
        }


        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
        public sealed class ValidateAntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
        {
            private const string KEY_NAME = "__RequestVerificationToken";

            /// <summary>
            /// Rejects a request with 403 when the anti-forgery check fails. The check is skipped
            /// when the license is null or lacks SecurityCert, for non-POST methods, and when both
            /// tokens are absent on a white-listed path. Any exception inside the try produces the
            /// 403, including one from the license lookup or from AntiForgery.Validate.
            /// </summary>
            public Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext,
                CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
            {
                try
                {

                    var license = ClientLicenseManager.GetInstance(false);
                    if (!(license?.License.SecurityCert ?? false))
                        return continuation();

                    // 1. Only apply this filter on POST
                    if (actionContext.Request.Method != HttpMethod.Post)
                        return continuation();

                    // 2. Get token from header first
                    var requestHeaderToken = actionContext.Request.Headers
                        .FirstOrDefault(m => m.Key.Equals(KEY_NAME, StringComparison.InvariantCultureIgnoreCase)).Value
                        ?.First();

                    // 3. Depend, get tokens from cookies        
                    var requestCookieToken = actionContext.Request.Headers
                        .GetCookies()
                        .FirstOrDefault()
                        ?.Cookies
                        .FirstOrDefault(m => m.Name.Equals(KEY_NAME))?.Value;

                    // White paths apply only when both tokens are absent, so a request carrying
                    // either token is always validated.
                    if (requestHeaderToken == null && requestCookieToken == null)
                    {
                        // Each white path entry is joined with slashes under /api/, so an entry
                        // holding account and login becomes /api/account/login. The request path
                        // is lower-cased before the prefix test.
                        var whitePathPrefixes = Users.whitePaths.Select(m => "/api/" + string.Join("/", m)).ToList();

                        if (whitePathPrefixes.Any(m => actionContext.Request.RequestUri.LocalPath.ToLower().StartsWith(m)))
                            return continuation();
                    }
                    // Validate throws unless the cookie token and header token form a valid pair.
                    // The header is matched by name case-insensitively; the cookie is matched by
                    // exact name, and only in the first cookie header.
                    AntiForgery.Validate(requestCookieToken, requestHeaderToken);

                }
                catch (Exception)
                {

                    // The body names only the token key and does not include the exception.
                    actionContext.Response = new HttpResponseMessage
                    {
                        StatusCode = HttpStatusCode.Forbidden,
                        RequestMessage = actionContext.ControllerContext.Request,
                        Content = new StringContent(KEY_NAME + " Problem")
                    };

                    return FromResult(actionContext.Response);

                }

                return continuation();
            }

            /// <summary>
            /// Wraps an existing response in an already completed task.
            /// </summary>
            private Task<HttpResponseMessage> FromResult(HttpResponseMessage result)
            {
                var source = new TaskCompletionSource<HttpResponseMessage>();
                source.SetResult(result);
                return source.Task;
            }
        }


        public class CustomAuthorize : AuthorizeAttribute
        {
            public CustomAuthorize()
            {

            }
            /// <summary>
            /// Reads the current principal's identity into locals and returns without setting a
            /// response, so the request always proceeds.
            /// </summary>
            public override void OnAuthorization(HttpActionContext actionContext)
            {
                var user = System.Threading.Thread.CurrentPrincipal.Identity;
                var isAuthenticated = user.IsAuthenticated;
                var username = user.Name;
            }
        }
        public class LogRequestAndResponseHandler : DelegatingHandler
        {
            /// <summary>
            /// Writes a Begin entry before the request runs and an End entry after it, both using
            /// one RouteInfo. The request body is read first so it can be logged. Begin is skipped
            /// for the chart data, column member and heartbeat actions, but End is always written.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var requestBody = await request.Content.ReadAsStringAsync();
                var username = request.GetRequestContext().Principal.Identity.Name;
                var agent = request?.Headers?.UserAgent.ToString();
                var method = request.Method.Method;
                var actionName = request.GetRequestContext().RouteData.Values["action"].ToString();
                var controllerName = request.GetRequestContext().RouteData.Values["controller"].ToString();
                actionName = actionName.First().ToString().ToUpper() + actionName.Substring(1);
                controllerName = controllerName.First().ToString().ToUpper() + controllerName.Substring(1);
                // These comparisons are ordinal and case-sensitive after capitalization, so the
                // route value chartdata matches, while ChartData stays ChartData and does not.
                var chartAction = controllerName.Equals("Chartdata") &&
                    actionName.Equals("Getdata");
                var chartMember = controllerName.Equals("Chartdata") &&
                    actionName.Equals("GetColumnMembers");
                var hbAction = controllerName.Equals("Onlineusers") &&
                    actionName.Equals("Heartbeat");
                // Every method other than GET, POST and PUT is logged under the fourth label.
                var methodName = request?.Method == HttpMethod.Get ? "GET" :
                    request?.Method == HttpMethod.Post ? "POST" :
                    request?.Method == HttpMethod.Put ? "PUT" : "DeLETE";
                var routeInfo = new LogManager.RouteInfo()
                {
                    username = username,
                    agent = agent,
                    ip = GetClientIp(request),
                    path = request?.RequestUri?.AbsolutePath,
                    method = methodName,
                    port = request.RequestUri.Port,
                    query = request?.RequestUri?.Query
                };
                if (!chartAction && !hbAction && !chartMember)
                    await LogManager.Instance.LogAsync(routeInfo, controllerName, actionName
                        , "Begin"
                        , null
                        , JsonConvert.SerializeObject(new { type = "web-api", requestBody = requestBody }));

                // Elapsed time runs from here through the rest of the pipeline and the reading of
                // the response body.
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // execute request
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
                if (response.Content != null)
                    {
                        var responseBody = await response.Content.ReadAsStringAsync();
                    }
                // The request body is repeated here only for the chart data action, whose Begin
                // entry was skipped.
                await LogManager.Instance.LogAsync(routeInfo, controllerName, actionName
                    , "End"
                    , null
                    , JsonConvert.SerializeObject(new { type = "web-api", elapsed = timer.ElapsedMilliseconds, body = chartAction ? requestBody : "" })
                );

                return response;
            }
        }

    #region [ Exception Handling 'Core' ]  
        #region [ Logging ]  
        public class GlobalErrorLogger : ExceptionLogger
        {
            /// <summary>
            /// Passes each exception the Web API logging service receives to Debugger.LogException.
            /// </summary>
            public override void Log(ExceptionLoggerContext context)
            {
                BLL.Process.Debugger.LogException(context.Exception);

            }
        }
        #endregion

        #region [ Handling ]  
        public class GlobalErrorHandler : ExceptionHandler
        {
            /// <summary>
            /// Replaces the outcome of any exception that reaches the handler with a generic JSON
            /// 500 response.
            /// </summary>
            public override void Handle(ExceptionHandlerContext context)
            {
                context.Result = new GenericResult();
            }
            private class GenericResult : IHttpActionResult
            {
                /// <summary>
                /// The body holds one message key with fixed text, plus an X-ERROR header set to
                /// true, and reveals nothing about the exception.
                /// </summary>
                public Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken)
                {
                    var d = new Dictionary<string, string> { { "message", "An error occur, please retry" } };
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(d), Encoding.UTF8, "application/json"),
                        Headers = { { "X-ERROR", "true" } }
                    });
                }
            }
        }
        #endregion
        #endregion

    }

}
