/*
 * Returns each distinct country stored in tbl_Location_Ip, and only to users holding the setting
 * functional permission; the check throws for others before the query runs.
 */
using BLL.Security;
using EDMs;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace Web.api
{
    public class LocationIpController : ApiController
    {
        [HttpGet]
        public List<string> get()
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)PermissionDefinition.setting, User.Identity.Name, routeInfo);

            using (var db = new DashboardAppDataEntities())
            {
                return db.tbl_Location_Ip.Select(m => m.Country).Distinct().ToList();
            }
        }
    }
}
