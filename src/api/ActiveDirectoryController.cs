/*
 * Lets an administrator list Active Directory users and import chosen ones as local accounts.
 * GetUserList checks the ActiveDirectory permission and license flag, then fetches users through
 * ActiveDirectoryHelper, either plainly or over SSL. If the SSL call fails while a certificate is
 * at hand, it returns that certificate's details and hash so the client can show an approval form
 * instead of a list. Each returned user row carries the server, the ssl flag and approveHash,
 * which SaveUsers later stores in the new account's encoded detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web;
using EDMs;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.UI;
using BLL.Process;
using Web.Models;
using static Web.WebApiConfig;
using BLL.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BLL.Log;
using static BLL.Security.Users;
using BLL.ApplicationLicense;

namespace Web.api
{
  public class ActiveDirectoryController : ApiController
  {
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IHttpActionResult GetUserList(ActiveDirectoryHelper.Model model)
    {
      var route = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalPermissions.ActiveDirectory, User.Identity.Name, route);
      if (!ClientLicenseManager.GetInstance().License.ActiveDirectory)
      {
        throw new SolmerioException("ارتقا نسخه", "نسخه‌ای از داشبورد صدف که شما استفاده می‌کنید شامل این امکان نمی‌باشد. لطفا نسخه‌های کامل‌تر برنامه را تهیه کنید.");
      }
      // When the license's SecurityCert flag is on, plain connections are refused; without that
      // flag either mode is allowed.
      if (!model.ssl && ClientLicenseManager.GetInstance().License.SecurityCert)
      {
        throw new Exception("به دلايل امنیتی حتما باید از گزینه SLL استفاده کنید.");
      }
      List<string[]> users = null;
      if (model.ssl)
      {
        if (string.IsNullOrEmpty(model.container))
        {
          throw new Exception("ریشه جستجو در حالت فعال بودن SSL حتما باید وارد شود");
        }

        X509Certificate2 cert = null;
        try
        {
          users = ActiveDirectoryHelper.UserListSsl(model, out cert, route);
        }
        catch (SolmerioException se)
        {
          // A SolmerioException with the out certificate set means the server presented a
          // certificate, so its details go back with showApproveForm true rather than as an error,
          // with the validity dates as Unix seconds. Without a certificate the exception is
          // rethrown as a plain Exception carrying only its title.
          if (cert != null)
          {
            return Ok(new
            {
              showApproveForm = true,
              approveHash = CertificateTools.computeHash(cert),
              certDetail = new
              {
                certIssuerName = cert.FriendlyName,
                certIssuer = cert.Issuer,
                certIssuerName2 = cert.IssuerName,
                certDateNotAfter = new DateTimeOffset(cert.NotAfter).ToUnixTimeSeconds(),
                certDateNotBefore = new DateTimeOffset(cert.NotBefore).ToUnixTimeSeconds(),
                certSerialNumber = cert.SerialNumber,
                certSubject = cert.Subject
              }
            });
          }
          else throw new Exception(se.title);
        }
      }
      else
      {
        users = ActiveDirectoryHelper.UserList(model, route);
      }
      // Each helper row is an array whose element 1 becomes user and whose element 0 becomes pass.
      return Ok(new
      {
        showApproveForm = false,
        users = users.Select(m => new
        {
          user = m[1],
          pass = m[0],
          model.server,
          model.ssl,
          model.approveHash
        }).ToList()
      });
    }

    public class SaveModel
    {
      public List<ActiveDirectoryHelper.Model> users { get; set; }
      public List<RoleJsonModel> roles { get; set; }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IHttpActionResult SaveUsers(SaveModel data)
    {
      var route = LogManager.GetRouteInfo(this);
      if (!ClientLicenseManager.GetInstance().License.ActiveDirectory)
      {
        throw new SolmerioException("ارتقا نسخه", "نسخه‌ای از داشبورد صدف که شما استفاده می‌کنید شامل این امکان نمی‌باشد. لطفا نسخه‌های کامل‌تر برنامه را تهیه کنید.");
      }
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, route);
      if (data == null) return Ok();
      var db = new DashboardAppDataEntities();
      var invalidUsers = new List<ActiveDirectoryHelper.Model>();
      // Deferred query: it runs again for each user the loop adds, and First throws if a role id
      // has no matching row.
      var roles = data.roles.Select(r => db.security_Roles.First(n => n.Id == r.id));
      // If any user in the batch is read-only, the license check counts the whole batch as
      // read-only.
      var readOnly = data.users.Any(m => m.@readonly);
      Users.checkLicese(data.users.Count, readOnly ? AccessTypes.ReadOnly : AccessTypes.Normal);
      foreach (var m in data.users)
      {
        // Usernames compare case-insensitively. Each user is saved before the next one is checked,
        // so a repeat within the same batch is also rejected, and rejected entries are returned to
        // the caller.
        if (db.security_Users.Any(u => u.Username.ToLower().Equals(m.user.ToLower())))
        {
          invalidUsers.Add(m);
          continue;
        }
        var user = new security_Users();
        user.Username = m.user;
        user.PAsswordSalt = BLL.Process.CommonUtils.RandomString(10, true, true, false);
        // The stored hash is of a fresh random string plus the salt, and that string is neither
        // kept nor returned.
        user.Password = Convert.ToBase64String(new SHA256CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(BLL.Process.CommonUtils.RandomString(10, true, true, false) + user.PAsswordSalt)));
        user.FirstName = m.pass;
        user.Type = (int)UserTypes.ActiveDirectory;
        user.AccessType = m.@readonly ? (int)(AccessTypes.ReadOnly) : (int)(AccessTypes.Normal);
        user.Detail = new UsersDetail { ActiveDirectoryServerName = m.server, ActiveDirectoryCertHash = m.approveHash, ActiveDirectorySsl = m.ssl }.Encode();
        db.security_Users.Add(user);
        foreach (var role in roles)
        {
          user.security_Roles.Add(role);
        }
        db.SaveChanges();
        // The sign is computed only after the row has first been saved, and is then stored with a
        // second save.
        user.Sign = Integrity.Instance.CalcSign(user);
        db.SaveChanges();
      }

      return Ok(invalidUsers);
    }
  }
}
