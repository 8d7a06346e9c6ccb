/*
 * Web API endpoints for user variables: keys stored in each user's Properties JSON and named in
 * charts' Hierarchies, SeriesLevel and Provisions UserProperties lists and in their Detail JSON.
 * The read endpoints list every key, the users holding a key (within the caller's management
 * scope) and the latest-version charts naming a key that the caller may view. remove and rename
 * first collect chart ids through getChartsHaveVar, then rewrite those charts with changeVarName
 * and a Detail edit, and then rewrite each user returned by getUsers. All changes to charts and
 * users are committed by one SaveChanges call at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using BLL.Charting;
using BLL.Log;
using BLL.Process;
using BLL.Resource;
using BLL.Security;
using BLL;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using static BLL.Security.Permissions;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.AnalysisServices.Tabular;
using MySql.Data.MySqlClient;
using System.Web;
using System.Web.SessionState;

namespace Web.api
{
    /// <summary>
    /// مدیریت متغیر ها
    /// </summary>
    public class UserVariablesController : ApiController
    {
        /// <summary>
        /// Row returned by get(id) and used internally by remove and rename, which edit variables
        /// in place and serialize it back into the user's Properties.
        /// </summary>
        public class UserModel
        {
            public int Id { get; set; }
            public string Username { get; set; }
            public string name { get; set; }
            /// <summary>
            /// Parsed property list from Users.GetUserProperties. It can hold keys from
            /// Users.SystemUserVaribale, which remove and rename filter out before saving.
            /// </summary>
            public List<UsersProperty> variables { get; set; }

        }

        /// <summary>
        /// لیست متغیر های سطوح دسترسی
        /// </summary>
        [HttpGet]
        public IHttpActionResult get()
        {
            LogManager.GetRouteInfo(this);

            using (var db = new DashboardAppDataEntities())
            {
                // The first ToList ends the SQL part, because GetUserProperties runs in memory.
                // The lists of all users are then flattened, and Distinct leaves each key once
                // even when many users hold it.
                List<string> res = db.security_Users.Where(m => !string.IsNullOrEmpty(m.Properties)).Select(m => m).ToList().Select(m=>Users.GetUserProperties(m, true)).SelectMany(m=>m).Select(m=>m.Key).Distinct().ToList();
                                 
                return Ok(new { values = res });
            }
        }

        /// <summary>
        /// لیست کاربران با متغیر مورد نظر
        /// </summary>
        /// <param name="id">کلید متغیر</param>
        [HttpGet]
        public IHttpActionResult get(string id)
        {
            var route = LogManager.GetRouteInfo(this);

            // Access checks happen inside getUsers, so a caller with neither total access nor a
            // role-admin row gets the UserErrorException rather than an empty list.
            List<UserModel> items = getUsers(id, route);

            return Ok(new { values = items });
        }
        /// <summary>
        /// Users with a non-empty Properties value whose parsed list contains a key exactly equal
        /// to id. Callers with Users_ChangeData see all such users. Role admins without it see only
        /// users that Roles.GetManageableUsers returns for the roles they administer. Anyone else
        /// gets an exception.
        /// </summary>
        private List<UserModel> getUsers(string id, LogManager.RouteInfo routeInfo)
        {

            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                var isAdmin = db.security_RoleAdmins.Any(m => m.UserId == user.Id);
                var hasTotalAccess = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
                if (!hasTotalAccess && !isAdmin)
                    throw new UserErrorException("Access Denied");

                // An always-true filter keeps _users as a query, so the role restriction below can
                // be added before anything is read.
                var _users = db.security_Users.Where(m => true);

                if (!hasTotalAccess && isAdmin)
                {
                    var admins = db.security_RoleAdmins.Where(m => m.UserId == user.Id).Select(m => m);
                    var adminRolesIds = admins.Select(m => m.RoleId).ToList();

                    // This is materialized to a list so that Contains on the next line becomes an
                    // IN list in SQL.
                    var manageableUsers = Roles.GetManageableUsers(db, adminRolesIds).ToList();
                    _users = _users.Where(r => manageableUsers.Contains(r.Id));
                }


                // The anonymous projection keeps the entity m for GetUserProperties. ToList ends
                // the SQL part, because parsing and the exact-key check run in memory. For
                // example, a user whose Properties parse to keys "city" and "region" is returned
                // for id "region", but not for id "reg".
                return _users.Where(m => !string.IsNullOrEmpty(m.Properties)).Select(m => new { m, m.Username, m.Id, name = m.FirstName + " " + m.LastName }).ToList().Select(m => new UserModel()
                {
                    Id = m.Id,
                    Username = m.Username,
                    variables = Users.GetUserProperties(m.m, true),
                    name = m.name
                }).Where(m=>m.variables.Any(k=>k.Key==id)).ToList();
            }
        }


        /// <summary>
        /// Returns the charts that name the variable, after the same view-permission filter
        /// getChartsHaveVar applies.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getCharts(string id)
        {
            var route = LogManager.GetRouteInfo(this);

            List<RoleAction> charts = getChartsHaveVar(id);

            return Ok(new { values = charts });
        }

        /// <summary>
        /// Finds latest-version charts (LastVersionChartId null) whose Hierarchies, SeriesLevel or
        /// Provisions arrays name id in an element's UserProperties, then keeps only those the
        /// caller may view. remove and rename use the result as the set of charts to rewrite.
        /// </summary>
        public List<RoleAction> getChartsHaveVar(string id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // A NULL column or the text 'null' becomes '[]' so JSON_QUERY gets an array.
                // JSON_QUERY returns the UserProperties array text of element n, or NULL, and NULL
                // never matches LIKE. Only elements 0 to 17 of each column are checked. The
                // pattern %id% is a substring test, so id "reg" also selects a chart naming
                // "region"; changeVarName then changes only exact matches. id is passed as a
                // SqlParameter, not spliced into the SQL.
                List<RoleAction> charts = db.Database.SqlQuery<RoleAction>($@"
    SELECT Id as [id], [Name] as [name] 
    FROM tbl_Charts
    WHERE LastVersionChartId is null and ((
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[0].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[1].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[2].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[3].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[4].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[5].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[6].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[7].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[8].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[9].UserProperties ') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[10].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[11].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[12].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[13].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[14].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[15].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[16].UserProperties') like @p or 
	JSON_QUERY(case when Hierarchies is null or Hierarchies = 'null' then '[]'else Hierarchies end, '$[17].UserProperties') like @p)
	or
	(
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[0].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[1].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[2].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[3].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[4].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[5].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[6].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[7].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[8].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[9].UserProperties ') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[10].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[11].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[12].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[13].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[14].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[15].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[16].UserProperties') like @p or 
	JSON_QUERY(case when SeriesLevel is null or SeriesLevel = 'null' then '[]'else SeriesLevel end, '$[17].UserProperties') like @p)

	or

	(
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[0].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[1].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[2].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[3].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[4].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[5].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[6].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[7].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[8].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[9].UserProperties ') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[10].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[11].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[12].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[13].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[14].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[15].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[16].UserProperties') like @p or 
	JSON_QUERY(case when Provisions is null or Provisions = 'null' then '[]'else Provisions end, '$[17].UserProperties') like @p));

                    ", new SqlParameter("p", $"%{id}%")).ToList();

                // The ids are checked against View permission for the DashboardObject type and the
                // current user. Charts the caller cannot view are never returned, so remove and
                // rename never touch them.
                var permitedIds = Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.DashboardObject, charts.Select(m => m.id).ToList()
                    , (int)PermissionType.View, User.Identity.Name);
                charts = charts.Where(m => permitedIds.Contains(m.id)).ToList();

                return charts;
            }
        }

        /// <summary>
        /// حذف یک متغیر
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void remove(string id)
        {
            var route = LogManager.GetRouteInfo(this);

            // Chart ids are gathered in a separate context before the updating context opens. The
            // permission filter above also limits which charts are rewritten.
            var ids = getChartsHaveVar(id).Select(m => m.id).ToList();


            using (var db = new DashboardAppDataEntities())
            {
                // The charts are loaded as tracked entities, so assigning their columns is enough
                // for SaveChanges to write them.
                db.tbl_Charts.Where(m => ids.Contains(m.Id)).ToList().ForEach(chart =>
                {
                    // Called without a new name, changeVarName drops id from every UserProperties
                    // list in the three columns.
                    chart.Hierarchies = changeVarName(chart.Hierarchies, id);
                    chart.SeriesLevel = changeVarName(chart.SeriesLevel, id);
                    chart.Provisions = changeVarName(chart.Provisions, id);


                    // The variable's entries (objects of an array whose Name is the key, nested
                    // objects and all) are taken out of the parsed Detail JSON, so the arrays stay
                    // well formed; date texts are kept as they are written.
                    var detail = (JContainer)JsonConvert.DeserializeObject<JToken>(chart.Detail, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    // The matches are copied with ToList before any Remove, so the Descendants
                    // enumeration is not changed while it runs. DeepEquals matches only a Name
                    // that is a JSON string exactly equal to id.
                    detail.Descendants().OfType<JObject>().Where(m => m.Parent is JArray && JToken.DeepEquals(m["Name"], id)).ToList().ForEach(m => m.Remove());
                    // The edited Detail is stored as compact JSON with no whitespace.
                    chart.Detail = detail.ToString(Formatting.None);
                });
                // getUsers runs after the chart edits but before SaveChanges. If it throws for a
                // caller without access, none of the chart edits reach the database.
                var items = getUsers(id, route);
                items.ForEach(item =>
                {
                    // Find returns the tracked entity, so setting Properties on it is saved by the
                    // later SaveChanges.
                    var user = db.security_Users.Find(item.Id);

                    // getUsers returns only users whose list has this key, so an entry is found.
                    // Only that first entry is removed.
                    var variable = item.variables.FirstOrDefault(m => m.Key == id);
                    item.variables.Remove(variable);

                    // The user's own variables (not the system ones getUsers adds) are written back
                    // from the parsed copy, so the stored value takes the serializer's format
                    // rather than its original text.
                    user.Properties = JsonConvert.SerializeObject(item.variables.Where(m => !Users.SystemUserVaribale.Contains(m.Key)));
                });
                // One SaveChanges commits both the chart and the user updates made in this
                // context.
                db.SaveChanges();


            }

        }
        /// <summary>
        /// تغییر نام یک متغیر
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void rename(string id, string name)
        {
            var route = LogManager.GetRouteInfo(this);


            // Charts are chosen as in remove, so only latest-version charts the caller may view
            // are renamed.
            var ids = getChartsHaveVar(id).Select(m => m.id).ToList();
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_Charts.Where(m => ids.Contains(m.Id)).ToList().ForEach(chart =>
                {
                    // Each column is rewritten with name in place of id. changeVarName moves the
                    // new name to the end of each list it changes.
                    chart.Hierarchies = changeVarName(chart.Hierarchies, id, name);
                    chart.SeriesLevel = changeVarName(chart.SeriesLevel, id,name);
                    chart.Provisions = changeVarName(chart.Provisions, id, name);

                    // Detail is edited as text here, not parsed as in remove. Only the compact
                    // spelling "Name":"id", with no spaces, is replaced, and every occurrence is
                    // replaced, nested or not.
                    chart.Detail = chart.Detail.Replace($"\"Name\":\"{id}\"", $"\"Name\":\"{name}\"");
                });


                var items = getUsers(id, route);
                items.ForEach(item =>
                {
                    var user = db.security_Users.Find(item.Id);

                    // The key is changed on the in-memory entry, and the whole list is then
                    // serialized. The entry is always found because getUsers filters on this key.
                    item.variables.FirstOrDefault(m => m.Key == id).Key = name;

                    // As in remove, keys listed in Users.SystemUserVaribale are left out of the
                    // stored JSON.
                    user.Properties = JsonConvert.SerializeObject(item.variables.Where(m => !Users.SystemUserVaribale.Contains(m.Key)));


                });

                // The chart and user renames are committed together in this single call.
                db.SaveChanges();


            }

        }

        /// <summary>
        /// تغییر نام متغیر در یک پرسش
        /// </summary>
        private string changeVarName(string hierarchies, string name, string rename = null)
        {
            // A NULL column stays NULL and is not turned into an empty array.
            if (hierarchies == null)
                return hierarchies;

            // The ?? cannot change anything after the null check above. The JSON text "null"
            // deserializes to a null list, and that case is handled next.
            var hierarchyList = JsonConvert.DeserializeObject<List<HierarchyInfo>>(hierarchies ?? "[]");

            // For JSON "null", the original text is returned unchanged.
            if (hierarchyList == null)
                return hierarchies;

            // Elements are changed in place, and the whole list is serialized afterwards.
            hierarchyList.ForEach(item =>
            {
                // A missing UserProperties list becomes an empty list, so the written JSON has []
                // in place of null for every element, whether or not it held the variable.
                item.UserProperties = item.UserProperties ?? new List<string>();

                // The match is exact. If the list holds a duplicate, only its first copy is
                // removed or renamed.
                var match = item.UserProperties.FirstOrDefault(m => m == name);
                if (match != null)
                {
                    // Renaming is done as remove then add. For example, ["a","b","c"] with name
                    // "b" and rename "x" becomes ["a","c","x"].
                    item.UserProperties.Remove(match);
                    if (rename != null)
                        item.UserProperties.Add(rename);
                }
            });
            // Returns the re-serialized list, holding only the fields of HierarchyInfo, even for
            // columns where nothing matched.
            return JsonConvert.SerializeObject(hierarchyList);
        }


    }
}
