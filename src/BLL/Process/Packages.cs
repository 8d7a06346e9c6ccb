/*
 * Manages folder packages: builds the path of a folder up to the root, copies a folder with its
 * contents and sub-folders, checks edit rights, and deletes folders or their contents. For
 * deletion, DeletePackages checks hasEditPermission on each requested id and finds the folder and
 * all folders below it with a recursive SQL query. For each of those folders it either deletes the
 * contents through DeleteContent or moves them to the root through MoveContent, then removes the
 * folder and its package rights rows. The overloads that take a DashboardAppDataEntities only
 * stage changes, so the caller must call SaveChanges; the short DeletePackages overload saves by
 * itself.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Packages (tbl_Packages): folders, in a tree by Parent, that hold the items of one scope
    /// (1 charts, 2 data sources, 3 data source relations, 4 forms) through their PackageId.
    /// Rights on a package are rows of item kind 7.
    /// </summary>
    public static partial class Packages
    {
        /// <summary>
        /// An item of a tree and one item at or below it (from a recursive query).
        /// </summary>
        public class ParentInfo
        {
            public int Id { get; set; }
            /// <summary>
            /// Holds the package found at or below Id; DeletePackages reads only this column of the
            /// query.
            /// </summary>
            public int ChiledId { get; set; }
        }

        /// <summary>
        /// The folder and the folders above it, the topmost first.
        /// </summary>
        public static List<tbl_Packages> getParentsPath(int? id)
        {
            var path = new List<tbl_Packages>();
            using (var db = new DashboardAppDataEntities())
            {
                // Ids already on the path; if a Parent chain loops back to a folder already seen,
                // Add returns false and the walk stops instead of running forever.
                var seen = new HashSet<int>();
                // A null id, or an id with no row, leaves p null, so the result is an empty list.
                var p = id.HasValue ? db.tbl_Packages.Find(id.Value) : null;
                while (p != null && seen.Add(p.Id))
                {
                    // Inserting at the front while walking upward puts the topmost folder first:
                    // for 5 with parent 3 with parent 1, the list ends as [1, 3, 5].
                    path.Insert(0, p);
                    p = p.Parent.HasValue ? db.tbl_Packages.Find(p.Parent.Value) : null;
                }
            }
            return path;
        }

        /// <summary>
        /// A copy of a folder (named "... - copy", owned by the user) under the given parent, with
        /// copies of the data sources and folders in it.
        /// </summary>
        public static tbl_Packages ClonePackage(int id, int? parent, int scope, string username, bool makeCopy = true)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // A missing source folder raises UserErrorException before anything is written.
                var p = db.tbl_Packages.Find(id) ?? throw new UserErrorException("پوشه یافت نشد");
                // When the user is not found, the ?. leaves Owner null.
                var copy = new tbl_Packages { Name = p.Name + " - copy", Scope = scope, Parent = parent, Owner = Users.getUserByUsername(username)?.Id };
                db.tbl_Packages.Add(copy);
                // Saved at once so copy.Id is assigned before the copied items and sub-folders are
                // pointed at it.
                db.SaveChanges();
                // Charts are copied only for the chart scope; for any other scope this loop runs
                // over an empty list.
                foreach (var chartId in scope == (int)ScopeList.CHART ? db.tbl_Charts.Where(m => m.PackageId == id && !m.Trash).Select(m => m.Id).ToList() : new List<int>())
                    Chart.Clone(chartId, false, copy.Id);
                // Data sources of the folder that are not in the trash are copied into the new
                // folder; their ids are long, so they are cast for DataSources.Clone.
                foreach (var dsId in db.tbl_DataSources.Where(m => m.PackageId == id && !m.Trash).Select(m => m.Id).ToList())
                    DataSources.Clone((int)dsId, username, copy.Id);
                // Ids are read into a list before the loop; each sub-folder recurses with the copy
                // as its parent, so the whole subtree that is not in the trash is copied.
                foreach (var child in db.tbl_Packages.Where(m => m.Parent == id && !m.Trash).Select(m => m.Id).ToList())
                    ClonePackage(child, copy.Id, scope, username);
                return copy;
            }
        }

        /// <summary>
        /// Throws unless the user owns the package or one of their roles holds the edit right
        /// on it.
        /// </summary>
        public static void hasEditPermission(int id, int scope, string username)
        {
            // The user is looked up first; an unknown username gives null, and the owner shortcut
            // below is then skipped.
            var user = Users.getUserByUsername(username);
            using (var db = new DashboardAppDataEntities())
            {
                var package = db.tbl_Packages.Find(id);
                // This throws a different exception type than a refusal does. DeletePackages looks
                // the package up first, so only a refusal reaches its catch.
                if (package == null)
                    throw new SolmerioException("خطا!", "بسته مورد نظر وجود ندارد");
                // The owner passes without any check of role rights.
                if (user != null && package.Owner == user.Id)
                    return;
            }
            // Anyone other than the owner needs the Edit right on the package object through one
            // of their roles.
            if (!Permissions.HasPermissionForAction((int)Dashboard.ObjectType.Package, id, (int)Permissions.PermissionType.Edit, username))
                throw new SadafException("رد دسترسی", "شما اجازه ویرایش این بسته را ندارید");
        }

        /// <summary>
        /// Deletes contents of packages of one scope: charts and data sources go to the trash
        /// (or are removed when toTrash is false), relations and forms are removed. Items the
        /// user may not delete are listed as errors. Changes are left for the caller to save.
        /// </summary>
        public static DeleteItemInfo DeleteContent(int scope, List<int> ids, DashboardAppDataEntities db, string username, bool toTrash, LogManager.RouteInfo routeInfo, string path)
        {
            var info = new DeleteItemInfo();
            // A null list is treated as empty; with no ids, nothing is loaded and nothing is
            // logged.
            ids = ids ?? new List<int>();
            if (ids.Count == 0)
                return info;
            if (scope == 1)
            {
                // Checked once for the whole batch; each chart is then tested with Contains on the
                // result.
                var allowed = Permissions.HasPermissionForAction((int)Dashboard.ObjectType.DashboardObject, ids, (int)Permissions.PermissionType.Delete, username);
                // Ids with no matching chart are skipped without an error.
                foreach (var chart in db.tbl_Charts.Where(m => ids.Contains(m.Id)).ToList())
                {
                    if (!allowed.Contains(chart.Id))
                    {
                        info.errors.Add("شما اجازه حذف «" + path + chart.Name + "» را ندارید");
                        continue;
                    }
                    if (toTrash)
                        chart.Trash = true;
                    else
                    {
                        // On a hard delete the chart's menu links are removed first, so no menu
                        // row is left pointing at it.
                        db.tbl_Menu_Chart.RemoveRange(db.tbl_Menu_Chart.Where(m => m.ChartId == chart.Id));
                        db.tbl_Charts.Remove(chart);
                    }
                    // Names carry the caller's prefix: the path "Sales / " and a chart named "Q1"
                    // give "Sales / Q1".
                    info.deleted.Add(path + chart.Name);
                }
            }
            else if (scope == 2)
            {
                var allowed = Permissions.HasPermissionForAction((int)Dashboard.ObjectType.DataSource, ids, (int)Permissions.PermissionType.Delete, username);
                // Data source ids are long in the table, so the list is widened to let Contains be
                // translated to SQL.
                var longIds = ids.Select(m => (long)m).ToList();
                foreach (var ds in db.tbl_DataSources.Where(m => longIds.Contains(m.Id)).ToList())
                {
                    // The permission result holds ints, so the long id is narrowed back before the
                    // test.
                    if (!allowed.Contains((int)ds.Id))
                    {
                        info.errors.Add("شما اجازه حذف «" + path + ds.Name + "» را ندارید");
                        continue;
                    }
                    if (toTrash)
                        ds.Trash = true;
                    else
                        db.tbl_DataSources.Remove(ds);
                    info.deleted.Add(path + ds.Name);
                }
            }
            else if (scope == 3)
            {
                // Relations have no rights per item; the single functional right DataSourceEdit
                // gates the whole batch, and without it one error is returned and nothing is
                // removed.
                if (!Permissions.HasFunctionalPermission((int)FunctionalPermission.DataSourceEdit, username))
                {
                    info.errors.Add("شما اجازه حذف ارتباط‌ها را ندارید");
                    return info;
                }
                foreach (var meta in db.tbl_DatasourceInterRelationMeta.Where(m => ids.Contains(m.Id)).ToList())
                {
                    // The relation rows are removed before their meta row.
                    db.tbl_DatasourceInterRelation.RemoveRange(db.tbl_DatasourceInterRelation.Where(m => m.DatasourceInterRelationMetaId == meta.Id));
                    db.tbl_DatasourceInterRelationMeta.Remove(meta);
                    info.deleted.Add(path + meta.Name);
                }
            }
            else if (scope == 4)
            {
                // Forms are always removed outright, whatever toTrash says, with their menu links
                // removed first.
                var allowed = Permissions.HasPermissionForAction((int)Dashboard.ObjectType.Form, ids, (int)Permissions.PermissionType.Delete, username);
                foreach (var form in db.tbl_Forms.Where(m => ids.Contains(m.Id)).ToList())
                {
                    if (!allowed.Contains(form.Id))
                    {
                        info.errors.Add("شما اجازه حذف «" + path + form.Name + "» را ندارید");
                        continue;
                    }
                    db.tbl_Menu_Form.RemoveRange(db.tbl_Menu_Form.Where(m => m.FormId == form.Id));
                    db.tbl_Forms.Remove(form);
                    info.deleted.Add(path + form.Name);
                }
            }
            // A log entry is written only when something was deleted; a batch that produced only
            // errors is not logged.
            if (info.deleted.Count > 0)
                LogManager.Instance.Log(routeInfo, "Package", "DeleteContent", "Ok", string.Join(", ", info.deleted), new { scope, ids });
            return info;
        }

        /// <summary>
        /// Deletes packages with the packages below them and their rights; with withContent
        /// their contents are deleted too (DeleteContent), otherwise moved to the root. A package
        /// the user may not edit is listed as an error and kept. Changes are left for the caller
        /// to save.
        /// </summary>
        public static DeleteItemInfo DeletePackages(List<int> ids, string username, DashboardAppDataEntities db, bool withContent, LogManager.RouteInfo routeInfo)
        {
            var info = new DeleteItemInfo();
            // Distinct keeps an id that is listed twice from being handled twice.
            foreach (var id in (ids ?? new List<int>()).Distinct())
            {
                // Ids with no package are skipped without an error.
                var package = db.tbl_Packages.Find(id);
                if (package == null)
                    continue;
                // hasEditPermission signals a refusal by throwing SadafException; it becomes an
                // error entry, and the package and its subtree are left as they are.
                try
                {
                    hasEditPermission(id, package.Scope, username);
                }
                catch (SadafException)
                {
                    info.errors.Add("شما اجازه حذف بسته «" + package.Name + "» را ندارید");
                    continue;
                }
                // The anchor row is the package itself, and each step adds packages whose Parent
                // is a package already found. For 4 with child 9 with child 12, the list is [4, 9,
                // 12]. Rights are checked on the requested package only.
                var tree = db.Database.SqlQuery<ParentInfo>(@"WITH tree AS (SELECT Id AS x, Id FROM dbo.tbl_Packages WHERE Id = @id
                                                                  UNION ALL
                                                                  SELECT t.x, p.Id FROM dbo.tbl_Packages p INNER JOIN tree t ON p.Parent = t.Id)
                                                              SELECT x AS Id, Id AS ChiledId FROM tree", new SqlParameter("id", id))
                    .Select(m => m.ChiledId).ToList();
                foreach (var packageId in tree)
                {
                    var item = db.tbl_Packages.Find(packageId);
                    if (item == null)
                        continue;
                    // Passed as int? so ContentIds compares it with the nullable PackageId.
                    int? pid = packageId;
                    // Contents are looked up by each folder's own scope, which may differ from the
                    // requested package's scope.
                    var contents = ContentIds(item.Scope, pid, db);
                    // With withContent the contents go through DeleteContent, always to the trash;
                    // otherwise MoveContent sets their PackageId to null. Errors on contents do
                    // not stop the folder itself from being removed.
                    if (withContent)
                    {
                        var sub = DeleteContent(item.Scope, contents, db, username, true, routeInfo, item.Name + " / ");
                        info.deleted.AddRange(sub.deleted);
                        info.errors.AddRange(sub.errors);
                    }
                    else
                        MoveContent(item.Scope, contents, null, db);
                    // The rights rows of the package object go with it.
                    db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)Dashboard.ObjectType.Package && m.ObjectId == packageId));
                    db.tbl_Packages.Remove(item);
                    info.deleted.Add(item.Name);
                }
                // One log entry for each requested package, listing every package id in its
                // subtree.
                LogManager.Instance.Log(routeInfo, "Package", "Delete", "Ok", package.Name, new { id, packages = tree });
            }
            return info;
        }

        /// <summary>
        /// The same in its own context, saved at once.
        /// </summary>
        public static DeleteItemInfo DeletePackages(List<int> ids, string username, bool withContent = true)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Runs with no route info.
                var info = DeletePackages(ids, username, db, withContent, null);
                // One save covers all the deletions, the moves and the removal of rights rows.
                db.SaveChanges();
                return info;
            }
        }

        /// <summary>
        /// Ids of the items of one scope whose PackageId equals packageId, including items in the
        /// trash; an unknown scope gives an empty list.
        /// </summary>
        private static List<int> ContentIds(int scope, int? packageId, DashboardAppDataEntities db)
        {
            switch (scope)
            {
                case 1: return db.tbl_Charts.Where(m => m.PackageId == packageId).Select(m => m.Id).ToList();
                case 2: return db.tbl_DataSources.Where(m => m.PackageId == packageId).Select(m => (int)m.Id).ToList();
                case 3: return db.tbl_DatasourceInterRelationMeta.Where(m => m.PackageId == packageId).Select(m => m.Id).ToList();
                case 4: return db.tbl_Forms.Where(m => m.PackageId == packageId).Select(m => m.Id).ToList();
                default: return new List<int>();
            }
        }

        /// <summary>
        /// Only sets PackageId on the loaded entities; saving is left to the caller's context. An
        /// unknown scope changes nothing.
        /// </summary>
        private static void MoveContent(int scope, List<int> ids, int? packageId, DashboardAppDataEntities db)
        {
            // Widened to long for the data source branch, whose ids are long.
            var longIds = ids.Select(m => (long)m).ToList();
            if (scope == 1)
                db.tbl_Charts.Where(m => ids.Contains(m.Id)).ToList().ForEach(m => m.PackageId = packageId);
            else if (scope == 2)
                db.tbl_DataSources.Where(m => longIds.Contains(m.Id)).ToList().ForEach(m => m.PackageId = packageId);
            else if (scope == 3)
                db.tbl_DatasourceInterRelationMeta.Where(m => ids.Contains(m.Id)).ToList().ForEach(m => m.PackageId = packageId);
            else if (scope == 4)
                db.tbl_Forms.Where(m => ids.Contains(m.Id)).ToList().ForEach(m => m.PackageId = packageId);
        }
    }
}
