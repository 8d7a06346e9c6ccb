using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Folders (tbl_Packages) that hold data sources and other items; Scope tells which kind.
    /// </summary>
    public static partial class Packages
    {
        /// <summary>
        /// The folder and the folders above it, the topmost first.
        /// </summary>
        public static List<tbl_Packages> getParentsPath(int? id)
        {
            var path = new List<tbl_Packages>();
            using (var db = new DashboardAppDataEntities())
            {
                var seen = new HashSet<int>();
                var p = id.HasValue ? db.tbl_Packages.Find(id.Value) : null;
                while (p != null && seen.Add(p.Id))
                {
                    path.Insert(0, p);
                    p = p.Parent.HasValue ? db.tbl_Packages.Find(p.Parent.Value) : null;
                }
            }
            return path;
        }

        /// <summary>
        /// Throws unless the user owns the folder or holds the edit function of its kind.
        /// </summary>
        public static void hasEditPermission(int id, int action, string username)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var p = db.tbl_Packages.Find(id) ?? throw new UserErrorException("پوشه یافت نشد");
                var user = Users.getUserByUsername(username);
                var function = p.Scope == (int)ScopeList.CHART ? FunctionalPermission.ChartDesign : FunctionalPermission.DataSourceEdit;
                if (p.Owner != user?.Id && !Permissions.HasFunctionalPermission((int)function, username))
                    throw new SadafException("رد دسترسی", "شما اجازه ویرایش پوشه «" + p.Name + "» را ندارید");
            }
        }

        /// <summary>
        /// A copy of a folder (named "... - copy", owned by the user) under the given parent, with
        /// copies of the data sources and folders in it.
        /// </summary>
        public static tbl_Packages ClonePackage(int id, int? parent, int scope, string username, bool makeCopy = true)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var p = db.tbl_Packages.Find(id) ?? throw new UserErrorException("پوشه یافت نشد");
                var copy = new tbl_Packages { Name = p.Name + " - copy", Scope = scope, Parent = parent, Owner = Users.getUserByUsername(username)?.Id };
                db.tbl_Packages.Add(copy);
                db.SaveChanges();
                foreach (var chartId in scope == (int)ScopeList.CHART ? db.tbl_Charts.Where(m => m.PackageId == id && !m.Trash).Select(m => m.Id).ToList() : new List<int>())
                {
                    var chart = db.tbl_Charts.Find(Chart.Clone(chartId).Id);
                    chart.PackageId = copy.Id;
                    chart.Sign = Integrity.Instance.CalcSign(chart);
                }
                foreach (var dsId in db.tbl_DataSources.Where(m => m.PackageId == id && !m.Trash).Select(m => m.Id).ToList())
                {
                    var ds = DataSources.Clone((int)dsId, username);
                    var row = db.tbl_DataSources.Find(ds.Id);
                    row.PackageId = copy.Id;
                    row.Sign = Integrity.Instance.CalcSign(row);
                }
                db.SaveChanges();
                foreach (var child in db.tbl_Packages.Where(m => m.Parent == id && !m.Trash).Select(m => m.Id).ToList())
                    ClonePackage(child, copy.Id, scope, username);
                return copy;
            }
        }

        public static void DeletePackages(List<int> ids, string username)
        {
            using (var db = new DashboardAppDataEntities())
                DeletePackages(ids, username, db, true, null);
        }

        /// <summary>
        /// Removes folders with the folders and data sources in them (each source as
        /// DataSources.DeleteDataSource does, its last state kept when saveVersion).
        /// </summary>
        public static void DeletePackages(List<int> ids, string username, DashboardAppDataEntities db, bool saveVersion, LogManager.RouteInfo routeInfo)
        {
            foreach (var id in ids ?? new List<int>())
            {
                var p = db.tbl_Packages.Find(id);
                if (p == null)
                    continue;
                DeletePackages(db.tbl_Packages.Where(m => m.Parent == id).Select(m => m.Id).ToList(), username, db, saveVersion, routeInfo);
                foreach (var dsId in db.tbl_DataSources.Where(m => m.PackageId == id).Select(m => m.Id).ToList())
                    DataSources.DeleteDataSource((int)dsId, username, saveVersion, routeInfo);
                foreach (var chartId in db.tbl_Charts.Where(m => m.PackageId == id).Select(m => m.Id).ToList())
                    Chart.Delete(chartId, username, saveVersion, routeInfo);
                db.tbl_Packages.Remove(p);
                db.SaveChanges();
            }
        }
    }
}
