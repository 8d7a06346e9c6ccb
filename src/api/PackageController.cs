/*
 * Web API actions for a tree of packages, kept separately per scope: list a level or search it
 * with child counts, move packages and their scoped items under a new parent, delete them, and
 * create or rename a package along with its role permissions. Each action gets route info for
 * logging and runs functional permission checks, which act only by throwing because their results
 * are ignored. Each action opens its own DashboardAppDataEntities context, which is disposed when
 * the action returns. Rows with type 1 are packages and rows with type 2 are the items inside
 * them, in both the listing and the move and delete inputs.
 */
using BLL.Language;
using Messages = BLL.Language.Messages;
using BLL.Log;
using BLL.Process;
using static BLL.Process.DataSources;
using BLL.Security;

using System;
using System.Collections.Generic;
using EDMs;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace Web.api
{
    public class PackageController : ApiController
    {

        /// <summary>
        /// Scopes 2 and 3 need data-source add or edit rights and scope 1 needs chart add or edit
        /// rights. Any other scope passes an empty array to the check.
        /// </summary>
        [HttpGet, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Get(int parent = 0, string q = null, int scope = 2)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            int[] functions = new int[] { };

            if (scope == 2)
                functions = new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit };

            if (scope == 3)
                functions = new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit };

            if (scope == 1)
                functions = new int[] { (int)FunctionalPermission.ChartAdd, (int)FunctionalPermission.ChartEdit };

            Permissions.HasFunctionalPermissionWithException(functions, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var packagesQuery = db.tbl_Packages
                    .Where(m => m.Scope == scope);

                // A search term filters the whole scope by a case-insensitive substring and
                // ignores parent. Without one, only the direct children of parent are returned,
                // and parent 0 matches root rows whose Parent is null or 0.
                if (!String.IsNullOrEmpty(q))
                {
                    packagesQuery = packagesQuery
                        .Where(m => m.Name.ToLower().Contains(q.ToLower()));
                }
                else
                {
                    packagesQuery = packagesQuery
                        .Where(m => parent == 0 ? m.Parent == null || m.Parent == 0 : m.Parent == parent);
                }

                // Counts the packages in the scope grouped by Parent, reusing the Item shape with
                // id as the parent id and type as the count. For example, packages 5 and 6 under
                // package 3 give the row (3, 2). Only packages are counted, not the items held in
                // them.
                var childCount = db.Database.SqlQuery<PackageInfoModel.Item>(@" SELECT [Parent] as id, COUNT(*) as type
                                                                          FROM [dbo].[tbl_Packages]
                                                                          where Scope = @p0 
                                                                          group by parent
                                                                        ", scope).ToList();
                // ToList runs the query first, so the child-count lookup over the in-memory list
                // happens on the client. A package with no row in childCount gets 0.
                var result = packagesQuery.ToList().Select(m => new
                {
                    type = 1,
                    name = m.Name,
                    id = m.Id,
                    childs = childCount.FirstOrDefault(x => x.id == m.Id)?.type ?? 0
                }).ToList();

                return Ok(new { result = true, data = result });
            }
        }

        [HttpPost, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult move(PackageInfoModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            // Entries with type 1 are packages to reparent, and entries with type 2 are scoped
            // items whose PackageId changes.
            var packages = model.ids.Where(m => m.type == 1).Select(m => m.id).ToList();

            var childs = model.ids.Where(m => m.type == 2).Select(m => m.id).ToList();
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit, (int)FunctionalPermission.ChartAdd, (int)FunctionalPermission.ChartEdit }, User.Identity.Name, routeInfo);
            // Every package to be moved must be editable by the user in the requested scope. Value
            // throws InvalidOperationException if a type 1 entry has a null id.
            packages.ForEach(m => Packages.hasEditPermission(m.Value, model.scope, User.Identity.Name));
            // A null target becomes -1 for CanMove. A refused move still returns HTTP 200, with
            // success false and a message.
            if (!Packages.CanMove(packages.Select(m => m.Value).ToList(), model.packageId ?? -1))
                return Ok(new { success = false, message = "امکان انتقال وجود ندارد" });

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                db.tbl_Packages.Where(m => packages.Contains(m.Id)).ToList().ForEach(m =>
                {
                    // A null packageId puts the package at the root.
                    m.Parent = model.packageId;
                });

                // In scope 3 the items are data-source relation rows, and the extra DataSourceEdit
                // check runs only when such items are present.
                if (model.scope == 3)
                {
                    if (childs.Count > 0)
                        Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceEdit, User.Identity.Name, routeInfo);
                    db.tbl_DatasourceInterRelationMeta.Where(m => childs.Contains(m.Id)).ToList().ForEach(m =>
                    {
                        m.PackageId = model.packageId;
                    });
                }


                // In scope 4 the items are forms, and each listed form needs per-object Edit
                // permission.
                if (model.scope == 4)
                {
                    Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.Form, childs.Select(m => m.Value).ToList(), (int)Permissions.PermissionType.Edit, User.Identity.Name, routeInfo);
                    db.tbl_Forms.Where(m => childs.Contains(m.Id)).ToList().ForEach(m =>
                    {
                        m.PackageId = model.packageId;
                    });
                }

                // A single SaveChanges writes every Parent and PackageId change, so a permission
                // exception thrown earlier leaves nothing saved.
                db.SaveChanges();

                return Ok(new { items = model.ids });
            }
        }

        [HttpPost, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult delete(PackageInfoModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                var list = new List<DeleteItemInfo>();

                // Type 2 ids go to DeleteContent and type 1 ids go to DeletePackages. Value throws
                // if any of these ids is null.
                var parents = model.ids.Where(m => m.type == 2).Select(m => m.id.Value).ToList();
                // Both deletion helpers work on this shared context, so their removals are written
                // only by the SaveChanges below.
                var deleteParents = Packages.DeleteContent(model.scope, parents, db, User.Identity.Name, true, routeInfo, "");

                var deletedItem = Packages.DeletePackages(model.ids.Where(m => m.type == 1).Select(m => m.id.Value).ToList(), User.Identity.Name, db, true, routeInfo);

                list.Add(deleteParents);
                list.Add(deletedItem);

                db.SaveChanges();

                // The deleted and error lists of both helpers are merged into one DeleteItemInfo,
                // which is returned with the ids that were sent.
                return Ok(new { items = model.ids, info = new DeleteItemInfo
                {
                    deleted = list.SelectMany(m => m.deleted).ToList(),
                    errors = list.SelectMany(m => m.errors).ToList()
                } });
            }
        }

        [HttpPost, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Create(PackageModel model)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                if (model.parentId.HasValue)
                {
                    // An unknown parent id returns result false before any permission check or
                    // insert.
                    if (db.tbl_Packages.Count(m => m.Id == model.parentId) == 0)
                    {
                        return Ok(new { result = false, message = "شناسه پدر اشتباه است" });
                    }
                }

                var routeInfo = LogManager.GetRouteInfo(this);
                Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit, (int)FunctionalPermission.ChartAdd, (int)FunctionalPermission.ChartEdit },
                    User.Identity.Name, routeInfo);

                var package = new tbl_Packages();
                package.Name = model.name;
                package.Scope = model.scope;
                package.Parent = model.parentId;
                package.Owner = Users.getUserByUsername(User.Identity.Name).Id;
                db.tbl_Packages.Add(package);
                // Saving here makes the database generate package.Id, which the permission rows
                // below need.
                db.SaveChanges();

                if (model.permissions != null)
                {
                    foreach (string item in model.permissions)
                    {
                        // Each entry has the form "action-roleId", so "3-12" grants action 3 to
                        // role 12. A non-numeric part throws FormatException, and an entry without
                        // a dash throws IndexOutOfRangeException.
                        string[] permInfo = item.Split('-');
                        int action = int.Parse(permInfo[0]);
                        int roleId = int.Parse(permInfo[1]);
                        Roles.AddPermissionToRole(roleId, action, package.Id, (int)BLL.Dashboard.ObjectType.Package);
                    }
                }

                return Ok(new { result = true, data = new { name = package.Name, id = package.Id } });
            }
        }

        [HttpPost, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Edit(PackageModel model)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Find returns null for an unknown id, and package.Scope below then throws
                // NullReferenceException.
                var package = db.tbl_Packages.Find(model.id);
                var routeInfo = LogManager.GetRouteInfo(this);
                Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit, (int)FunctionalPermission.ChartAdd, (int)FunctionalPermission.ChartEdit },
                    User.Identity.Name, routeInfo);

                // The edit check uses the stored scope of the package, not the scope sent in the
                // model.
                Packages.hasEditPermission(model.id, package.Scope, User.Identity.Name);

                package.Name = model.name;
                db.SaveChanges();
                // Updates the user's message entry for this package with the new name after the
                // rename is saved.
                Messages.SetMessageForUser(BLL.Language.ObjectType.Package, model.id, model.name, User.Identity.Name);

                //remove all previous permissions
                db.security_PermissionsInRoles
                    .Where(m =>
                    m.ObjectType == (int)BLL.Dashboard.ObjectType.Package
                    && m.ObjectId == model.id
                    )
                    .ToList()
                    .ForEach(n => { db.security_PermissionsInRoles.Remove(n); });
                // The removals are saved before the new grants are added, so a parse exception in
                // the loop leaves the package renamed and without role permissions.
                db.SaveChanges();

                if (model.permissions != null)
                {
                    foreach (string item in model.permissions)
                    {
                        string[] permInfo = item.Split('-');
                        int action = int.Parse(permInfo[0]);
                        int roleId = int.Parse(permInfo[1]);
                        Roles.AddPermissionToRole(roleId, action, package.Id, (int)BLL.Dashboard.ObjectType.Package);
                    }
                }
                return Ok(new
                {
                    result = true,
                    data = new { name = package.Name, id = package.Id }
                });
            }
        }

        [HttpPost, WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Delete(int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.DataSourceAdd, (int)FunctionalPermission.DataSourceEdit, (int)FunctionalPermission.ChartAdd, (int)FunctionalPermission.ChartEdit },
                    User.Identity.Name, routeInfo);
                // An unknown id gives scope 0 to the edit check. The Remove call below is then
                // given null.
                Packages.hasEditPermission(id, db.tbl_Packages.Find(id)?.Scope ?? 0, User.Identity.Name);

                // Role permission rows for the package are removed in the same SaveChanges as the
                // package itself. Child packages and items are not touched here.
                db.security_PermissionsInRoles
                    .Where(m => m.ObjectType == (int)BLL.Dashboard.ObjectType.Package
                    && m.ObjectId == id)
                    .ToList().ForEach(n => { db.security_PermissionsInRoles.Remove(n); });

                db.tbl_Packages.Remove(db.tbl_Packages.Find(id));
                db.SaveChanges();

                return Ok(new { result = true });
            }
        }

        /// <summary>
        /// Maps chart type codes 1 to 9 to an icon image and returns it wrapped in an HTML span. An
        /// unknown code leaves src empty, so the image points at the application root.
        /// </summary>
        private string chartTypeIcon(int i)
        {
            string src = "";
            switch (i)
            {
                case 1:
                    src = "Images/bar.png";
                    break;
                case 4:
                    src = "Images/guage.png";
                    break;
                case 2:
                    src = "Images/pie.png";
                    break;
                case 3:
                    src = "Images/line.png";
                    break;
                case 5:
                    src = "Images/table.png";
                    break;
                case 6:
                    src = "Images/map.png";
                    break;
                case 7:
                    src = "Images/combo_box.png";
                    break;
                case 8:
                    src = "Images/radar_plot.png";
                    break;
                case 9:
                    src = "Images/tree.png";
                    break;
            }
            // When the application runs at the site root, the virtual path is "/" and the join
            // gives "//Images/bar.png". The Replace call turns that into "/Images/bar.png", while
            // "/app" simply gives "/app/Images/bar.png".
            src = HttpRuntime.AppDomainAppVirtualPath + "/" + src;
            src = src.Replace("//", "/");
            return string.Format("<span><img style='margin-right: 5px;' width='18' src='{0}' /></span>", src);
        }

        /// <summary>
        /// Request body for Create and Edit. id is read only by Edit, a null parentId means a root
        /// package, and permissions holds "action-roleId" strings.
        /// </summary>
        public class PackageModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public int scope { get; set; }
            public int? parentId { get; set; }
            public List<string> permissions { get; set; }
        }

    }
}
