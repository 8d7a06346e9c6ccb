/*
 * Manages sync rules that copy values from a data-source table into a named variable in users'
 * Properties JSON. Get lists the rules and Get(id) returns one with its columns; SaveAndSync
 * stores a rule and runs it inside one transaction, Sync reruns a stored rule, and Delete removes
 * one. SyncImp does the work on the caller's context: it refreshes the data source through
 * RefreshManager, reads distinct username/value pairs with raw SQL over a separate connection, and
 * writes each matching user's variable. Each action checks the Users_ChangeData permission, and
 * checkPermission, used by Get, SaveAndSync and SyncImp, also requires the CanUseUserVariable
 * license flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using static Web.WebApiConfig;
using static BLL.Security.Users;

namespace Web.api
{
  public class SyncUserVariablesController : ApiController
  {
    [HttpGet]
    public IHttpActionResult Get()
    {
      checkPermission();

      var userDetail = UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name).Detail);
      DashboardAppDataEntities db = new DashboardAppDataEntities();

      // Rules whose data source no longer exists are still listed, with a placeholder text in
      // place of the data source name.
      var data = db.tbl_SyncUserVariables.ToList().Select(m =>
        new
        {
          m.Id,
          m.VariableName,
          DatasourceName = db.tbl_DataSources.FirstOrDefault(d => d.Id == m.DatasourceId)?.Name ?? "این منبع داده پاک شده است",
          m.DatasourceId,
          LastSyncTime = CommonUtils.getTimeDiff(m.LastSyncTime, null, userDetail.GetLanguage())
        }
      ).ToList();

      return Ok(data);
    }

    [HttpGet]
    public IHttpActionResult Get(int id)
    {
      var routeInfo = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

      var db = new DashboardAppDataEntities();
      var userDetail = UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name).Detail);
      var data = db.tbl_SyncUserVariables.Where(m => m.Id == id).ToList().Select(m =>
        new
        {
          m.Id,
          m.VariableName,
          DatasourceName = db.tbl_DataSources.FirstOrDefault(d => d.Id == m.DatasourceId)?.Name,
          m.DatasourceId,
          m.UsernameColumn,
          m.VariableValueColumn,
          DateTimeDiff = CommonUtils.getTimeDiff(m.LastSyncTime, null, userDetail.GetLanguage())
        }
      ).FirstOrDefault();

      return Ok(data);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IHttpActionResult> SaveAndSync(Model model)
    {
      checkPermission();
      using (var db = new DashboardAppDataEntities())
      {
        tbl_SyncUserVariables syncEntity = new tbl_SyncUserVariables();
        // An id above zero edits the stored rule; otherwise a new rule is added.
        if (model.id > 0)
        {
          syncEntity = db.tbl_SyncUserVariables.FirstOrDefault(m => m.Id == model.id);
        }
        else
        {
          db.tbl_SyncUserVariables.Add(syncEntity);
        }

        var trans = db.Database.BeginTransaction();
        try
        {
          syncEntity.DatasourceId = model.datasourceId;
          syncEntity.UsernameColumn = model.usernameColumn;
          syncEntity.VariableValueColumn = model.variableValueColumn;
          syncEntity.VariableName = model.variableName;
          // Saving before SyncImp gives a new rule its Id, which SyncImp looks up with Find.
          db.SaveChanges();

          var effectedUsers = await SyncImp(syncEntity.Id, db, LogManager.GetRouteInfo(this));

          trans.Commit();
          return Ok(new { EffectedUsers = effectedUsers, NewSyncUserId = syncEntity.Id });
        }
        catch (Exception e)
        {
          // Rolling back undoes both the rule's save and any user property writes that SyncImp
          // made through the same context, then the error propagates.
          trans.Rollback();
          throw;
        }
      }
    }

    public void checkPermission()
    {
      var routeInfo = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

      if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance(false).License.CanUseUserVariable)
        throw new SolmerioException("رد دسترسی", "برای استفاده از متغیر کاربری باید از ماژول «متغیرهای کاربری» استفاده کنید.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IHttpActionResult> Sync(int id)
    {
      var routeInfo = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

      var userDetail = UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name).Detail);

      using (var db = new DashboardAppDataEntities())
      {
        var effectedUsers = await SyncImp(id, db, LogManager.GetRouteInfo(this));
        var model = db.tbl_SyncUserVariables.Find(id);
        // The response pairs the affected users with the rule's new time difference in the
        // caller's language, read after SyncImp has set LastSyncTime.
        return Ok(new { effectedUsers, syncId = id, timediff = CommonUtils.getTimeDiff(model.LastSyncTime, null, userDetail.GetLanguage()) });
      }
    }

    public async Task<List<UsersProperty>> SyncImp(int id, DashboardAppDataEntities db, LogManager.RouteInfo routeInfo)
    {
      checkPermission();

      var syncEntity = db.tbl_SyncUserVariables.Find(id);

      // Refreshing DataSource
      await RefreshManager.GetInstance().Refresh(
        new RefreshManager.Request
        {
          DatasourceId = syncEntity.DatasourceId,
          SessionUsername = User.Identity.Name
        },
        false, routeInfo);


      var dataSource = db.tbl_DataSources.Find(syncEntity.DatasourceId);
      // Each identifier is wrapped in brackets after QuoteIdentifier doubles any closing bracket;
      // the schema from Helper.schema is concatenated without quoting.
      var query = string.Format(@"Select distinct [{0}], [{1}] From " + Helper.schema + ".[{2}]", QuoteIdentifier(syncEntity.UsernameColumn), QuoteIdentifier(syncEntity.VariableValueColumn), QuoteIdentifier(dataSource.TableName));
      var conn = new SqlConnection(db.Database.Connection.ConnectionString);
      if (conn.State != ConnectionState.Open)
        conn.Open();
      var cmd = conn.CreateCommand();
      cmd.CommandText = query;
      var reader = await cmd.ExecuteReaderAsync();

      var data = new List<string[]>();

      while (reader.Read())
      {
        // Both columns are read as strings, and a database null becomes an empty string.
        data.Add(new string[] { reader[0].ToString(), reader[1].ToString() });
      }

      reader.Close();
      conn.Close();

      // Grouping by username is case-sensitive, while the user lookup below ignores case. For rows
      // (u1,1), (u1,2), (u2,3), u1 gets the value list [1,2] and u2 gets [3]; names with no local
      // account are skipped.
      var groups = data.GroupBy(m => m[0]).ToList();


      var effectedUsers = new List<UsersProperty>();
      for (int i = 0; i < groups.Count; i++)
      {
        var username = groups[i].Key;
        var values = groups[i].Select(m => m[1]).ToList();
        var user = db.security_Users.FirstOrDefault(m => m.Username.ToLower().Equals(username.ToLower()));
        if (user == null) continue;

        var properties = new List<UsersProperty>();
        if (!string.IsNullOrEmpty(user.Properties))
          properties = JsonConvert.DeserializeObject<List<UsersProperty>>(user.Properties);

        // The variable's whole value list is replaced. Other keys in Properties stay as they were,
        // and users absent from the table keep their earlier value.
        UsersProperty variable = properties.FirstOrDefault(m => m.Key.Equals(syncEntity.VariableName));
        if (variable == null)
        {
          variable = new UsersProperty();
          variable.Key = syncEntity.VariableName;
          properties.Add(variable);
        }
        variable.Value = values;

        // The result pairs each updated username with its new values, for the caller's response.
        effectedUsers.Add(new UsersProperty() { Key = username, Value = values });

        user.Properties = JsonConvert.SerializeObject(properties.Select(m => new { m.Key, m.Value }).ToList());
        db.SaveChanges();
      }

      // The sync time is set only after every matched user has been written.
      syncEntity.LastSyncTime = DateTime.Now;
      await db.SaveChangesAsync();

      return effectedUsers;
    }

    private static string QuoteIdentifier(string name)
    {
      // Doubling ] keeps a name inside its [ ] delimiters, so a]b becomes a]]b; null passes
      // through as null.
      return name?.Replace("]", "]]");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task Delete(int id)
    {
      var routeInfo = LogManager.GetRouteInfo(this);
      Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

      DashboardAppDataEntities db = new DashboardAppDataEntities();
      var entity = db.tbl_SyncUserVariables.FirstOrDefault(m => m.Id == id);
      // A missing id ends the call without error.
      if (entity == null)
        return;

      db.tbl_SyncUserVariables.Remove(entity);
      await db.SaveChangesAsync();
    }

    public class Model
    {
      /// <summary>
      /// Zero or less creates a new rule; a positive id updates that rule.
      /// </summary>
      public int id { get; set; }
      
      public int datasourceId { get; set; }
      public string usernameColumn { get; set; }
      public string variableValueColumn { get; set; }
      public string variableName { get; set; }
    }
  }
}
