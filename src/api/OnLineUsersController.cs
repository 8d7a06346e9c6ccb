/*
 * Serves the online-users screen. Get drops stale entries through OnlineUsersHelper and lists the
 * rest with each user's name, roles and Persian-formatted login and activity times. Heartbeat
 * records activity for the calling user, and Kick removes a user by id; listing and kicking need
 * the Users_ChangeData permission.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using System.Linq;
using System.Web;
using System.Web.Http;
using static Web.WebApiConfig;

namespace Web.api
{
  public class OnLineUsersController : ApiController
  {
    [HttpGet]
    public IHttpActionResult Get()
    {
      var route = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, route);
      OnlineUsersHelper.cleanOnlineUsers();
      using (var db = new DashboardAppDataEntities())
      {
        // ToList loads the rows first, so the user and role navigation properties are read in
        // memory while the context is still open.
        var data = db.tbl_OnlineUsers.ToList().Select(m =>
          new
          {
            m.UserId,
            m.Type,
            m.security_Users.Username,
            Fullname = m.security_Users.FirstName + " " + m.security_Users.LastName,
            Roles = m.security_Users.security_Roles.Select(r =>
              new
              {
                r.RoleName,
                r.Id
              }).ToList(),
            LastLogin = CommonUtils.PersianDateTimeString(m.LastLogin),
            LastActivity = CommonUtils.PersianDateTimeString(m.LastActivity)
          }
        ).ToList();
        // CanKick follows the license's SecurityCert flag.
        return Ok(new { Users = data, CanKick = ClientLicenseManager.GetInstance().License.SecurityCert });
      }
    }

    [HttpGet]
    public IHttpActionResult GetInfo()
    {
      byte[] Key = null, IV = null;
      var info = LicenseManager.GetSystemInfo(out Key, out IV);
      // The key and IV from GetSystemInfo are kept in the session for later requests in the same
      // session.
      HttpContext.Current.Session["Key"] = Key;
      HttpContext.Current.Session["IV"] = IV;

      return Ok(new { Info = info });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IHttpActionResult Heartbeat()
    {
      OnlineUsersHelper.heartbeat(Users.getUserByUsername(User.Identity.Name).Id, HttpContext.Current.Request.UserAgent);
      return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IHttpActionResult Kick(int id)
    {
      var route = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, route);
      // The single id is wrapped in a list and kicked with a fixed reason text.
      OnlineUsersHelper.kickUsers(new System.Collections.Generic.List<int> { id }, "خروج توسط مدیر سیستم", LogManager.GetRouteInfo(this));
      return Ok(id);
    }
  }
}
