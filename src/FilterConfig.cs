/*
 * Registers an MVC authorization filter globally, so every controller action requires an
 * authenticated user unless it opts out.
 */
using System.Web.Mvc;
using System.Web;

namespace Web
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new AuthorizeAttribute());
        }

        /// <summary>
        /// Defers entirely to the base check.
        /// </summary>
        public class xAuthorizeAttribute : AuthorizeAttribute
        {
            protected override bool AuthorizeCore(HttpContextBase httpContext)
            {
                return base.AuthorizeCore(httpContext);
            }
        }
    }
}
