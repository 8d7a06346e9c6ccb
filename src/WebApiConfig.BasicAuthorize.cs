/*
 * Defines a Web API authorization attribute nested in WebApiConfig whose check defers wholly to
 * the standard AuthorizeAttribute, which requires an authenticated principal.
 */
using BLL.Log;
using System.Net.Http;
using System.Web.Http;
using BLL;
using BLL.Cms;
using BLL.Process;
using BLL.Setting;
using Newtonsoft.Json;

namespace Web
{
    public static partial class WebApiConfig
    {
        public class BasicAuthorizeAttribute : AuthorizeAttribute
        {
            protected override bool IsAuthorized(System.Web.Http.Controllers.HttpActionContext actionContext)
            {
                return base.IsAuthorized(actionContext);
            }
        }
    }
}
