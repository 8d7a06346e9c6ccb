/*
 * Exposes the change history kept in tbl_versions for forms and other dashboard objects. Get lists
 * the versions of one object and sub-object, newest first, each with its author's user name and a
 * timestamp, and detail returns one version's stored content. Both actions check object-level
 * permissions first: forms need both Design and View, and other types need Update.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;

namespace Web.api
{
    public class VersionsController : ApiController
    {

        /// <summary>
        /// subId narrows the history to one part of the object, and all three values are bound as
        /// SQL parameters.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int id, int type, int subId)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            if (type == (int)BLL.Dashboard.ObjectType.Form)
            {
                Permissions.HasPermissionForActionWithException(type, id, (int)PermissionAction.Design, User.Identity.Name, routeInfo);
                Permissions.HasPermissionForActionWithException(type, id, (int)PermissionAction.View, User.Identity.Name, routeInfo);
            }
            else
                Permissions.HasPermissionForActionWithException(type, id, (int)PermissionAction.Update, User.Identity.Name, routeInfo);
            using (var db = new DashboardAppDataEntities())
            {
                // The column aliases must match Model's property names because SqlQuery maps
                // columns by name. The inner join drops versions whose user row is missing.
                var list = db.Database.SqlQuery<Model>("select v.id, v.action, v.date, v.[user] as userId, u.username " +
                    "from dbo.tbl_versions v inner join dbo.security_users u on v.[user] = u.id " +
                    "where v.objectId = @id and v.type = @type and v.ObjectSubId = @subId " +
                    "order by v.date desc", new SqlParameter("id", id), new SqlParameter("subId", subId), new SqlParameter("type", type))
                    .ToList();

                // timestamp is filled afterwards from date because the query does not return it.
                list.ForEach(m => m.timestamp = CommonUtils.getTimeStamp(m.date));

                return Ok(new
                {
                    list = list
                });
            }
        }

        /// <summary>
        /// The version row is loaded before any check because its Type and ObjectId decide which
        /// permissions apply.
        /// </summary>
        [HttpGet]
        public string detail(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (var db = new DashboardAppDataEntities())
            {
                var model = db.tbl_Versions.Find(id);

                if (model.Type == (int)BLL.Dashboard.ObjectType.Form)
                {
                    Permissions.HasPermissionForActionWithException(model.Type, (int)model.ObjectId, (int)PermissionAction.Design, User.Identity.Name, routeInfo);
                    Permissions.HasPermissionForActionWithException(model.Type, (int)model.ObjectId, (int)PermissionAction.View, User.Identity.Name, routeInfo);
                }
                else
                    Permissions.HasPermissionForActionWithException(model.Type, (int)model.ObjectId, (int)PermissionAction.Update, User.Identity.Name, routeInfo);

                return model.Content;
            }
        }

        /// <summary>
        /// Row shape for the history query; the constructor taking tbl_Versions sets no fields.
        /// </summary>
        public class Model
        {
            public Model()
            {
            }
            public Model(tbl_Versions v)
            {
            }

            public int id { get; set; }
            public int action { get; set; }
            public DateTime date { get; set; }
            public int userId { get; set; }
            public string username { get; set; }
            public double timestamp { get; set; }
        }
    }
}
