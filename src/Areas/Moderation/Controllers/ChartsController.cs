/*
 * Backs the moderation screens for charts: editing a chart's name, description, unique name, page
 * links and role permissions, plus deleting, moving, cloning and switching a chart's data source.
 * Every action first resolves route info and runs permission checks, which throw on denial, before
 * it touches data. All reads and writes go through one shared `db` context per controller
 * instance, and entity changes are persisted by explicit `SaveChanges` calls placed between steps.
 * Chart and package ids arrive from the client as prefixed strings such as "ChartId-12" or
 * "PackageId-4" and are split by prefix before use.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Web.Areas.Moderation.Controllers
{
    public class ChartsController : Controller
    {
        /// <summary>
        /// Renders a partial view to a string by setting the model, finding the view through the
        /// registered engines, writing it into a `StringWriter` and releasing the view afterwards.
        /// It assumes the view exists, since `viewResult.View` is used without a check.
        /// </summary>
        public String RenderRazorViewToString(string viewName, object model)
        {
            ViewData.Model = model;
            using (var sw = new System.IO.StringWriter())
            {
                var viewResult = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
                var viewContext = new ViewContext(ControllerContext, viewResult.View, ViewData, TempData, sw);
                viewResult.View.Render(viewContext, sw);
                viewResult.ViewEngine.ReleaseView(ControllerContext, viewResult.View);
                return sw.GetStringBuilder().ToString();
            }

        }

        /// <summary>
        /// One context is shared by every action and helper query in this controller, so queries
        /// that stay lazy in `ViewBag` can still be enumerated while the view renders.
        /// </summary>
        public DashboardAppDataEntities db = new DashboardAppDataEntities();

        [HttpGet, Log]
        public ActionResult Edit(int Id)
        {
            // Times the work from here until just before the view is returned, and exposes the
            // result as `ViewBag.time` in milliseconds.
            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();

            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            // Two checks apply: an object-level edit right on this chart here, and a functional
            // `fileEdit` right further down. Either one throws when it is denied.
            Permissions.HasPermissionForActionWithException(permissions.Managefiles, Id, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

            // These queries stay `IQueryable`, so they run only when the view enumerates them.
            IQueryable<security_PermissionsInRoles> rolePermissions = db.security_PermissionsInRoles.Where((r => (r.ObjectId == Id && r.ObjectType == (int)permissionObjects.report)));
            ViewBag.Permissions = rolePermissions;
            ViewBag.Pages = db.tbl_Menus.Where(m => m.Type == (int)MenuType.Chart);
            ViewBag.Roles = db.security_Roles;
            tbl_Charts chart = db.tbl_Charts.Find(Id);

            Permissions.HasFunctionalPermissionWithException(permissions.fileEdit, User.Identity.Name, routeInfo);
            ViewBag.DataSources = DataSources.GetList(User.Identity.Name);

            ViewBag.time = stopwatch.ElapsedMilliseconds;

            return PartialView(chart);
        }

        [HttpPost, Log, ValidateAntiForgeryToken]
        public ActionResult Edit(int Id, string Name, List<String> RolesActions = null, List<int> Pages = null, string Desc = "", string Uniquename = "")
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(permissions.Managefiles, Id, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

            // An empty name re-renders the edit partial with a model error on Name. It reloads the
            // chart, pages, roles and permissions, and `First` throws when no chart has this Id.
            if (string.IsNullOrEmpty(Name))
            {
                ModelState.AddModelError("Name", "نام نمی‌تواند خالی باشد");

                tbl_Charts chart = db.tbl_Charts.Where(r => r.Id == Id).First();
                IQueryable<security_PermissionsInRoles> permissions = db.security_PermissionsInRoles.Where((r => (r.ObjectId == Id && r.ObjectType == (int)permissionObjects.report)));
                ViewBag.Pages = db.tbl_Menus.Where(m => m.Type == (int)MenuType.Chart);
                ViewBag.Roles = db.security_Roles;
                ViewBag.Permissions = permissions;

                return PartialView(chart);

            }

            tbl_Charts report = db.tbl_Charts.Find(Id);

            report.Name = Name;
            report.Uniquename = Uniquename;
            report.Description = Desc;

            // Scalar fields are saved first, before the page links are reconciled.
            db.SaveChanges();



            List<tbl_Menu_Chart> pages = db.tbl_Menu_Chart.Where(r => r.ChartId == Id).ToList();

            List<int> currentPages = new List<int>();

            if (pages != null)
                currentPages = pages.Select(m => m.MenuId).ToList<int>();

            // A missing `Pages` list counts as empty, so every existing page link for the chart is
            // removed.
            if (Pages == null)
                Pages = new List<int>();

            // Set difference between stored and submitted menu ids. With stored {1,2,3} and
            // submitted {2,4}, links 1 and 3 are removed and link 4 is added, while 2 is left
            // untouched.
            List<int> removableItem = currentPages.Except(Pages).ToList(); // removablepages
            List<int> newitems = Pages.Except(currentPages).ToList();      //new pages






            foreach (int item in removableItem)
            {
                // The link is found through the chart's navigation collection. It is expected to
                // exist because `removableItem` came from the stored links.
                tbl_Menu_Chart page = report.tbl_Menu_Chart.ToList().Where(m => m.MenuId == item).First();

                db.tbl_Menu_Chart.Remove(page);
            }

            // Removals are saved before the new links are added.
            db.SaveChanges();

            foreach (int item in newitems)
            {
                tbl_Menu_Chart page = new tbl_Menu_Chart();
                page.MenuId = item;
                page.ChartId = Id;

                db.tbl_Menu_Chart.Add(page);
            }
            db.SaveChanges();


            // Role-action assignments for the chart are handed to `Permissions.AddRoleActios`
            // under the report object type. The success message HTML-encodes the stored name
            // inside a `strong` tag.
            Permissions.AddRoleActios(RolesActions, Id, (int)permissionObjects.report);
            return Json(new { Success = true, Message = "نمودار <strong>" + HttpUtility.HtmlEncode(db.tbl_Charts.Find(Id).Name) + "</strong> با موفقیت تغییر کرد" });
        }

        [Log, HttpPost]
        public ActionResult Delete(int Id)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(permissions.Managefiles, Id, (int)EDMs.action.Delete, User.Identity.Name, routeInfo);

            tbl_Charts chart = db.tbl_Charts.Find(Id);

            // The chart row is removed and saved first. Its role permissions are cleaned up
            // afterwards in a separate save.
            db.tbl_Charts.Remove(chart);

            try
            {
                db.SaveChanges();
            }
            catch (DbEntityValidationException e)
            {
                // On validation failure the per-entity and per-property messages are gathered into
                // `result`, and the original exception is rethrown, so the caller still sees the
                // failure.
                string result = "";

                foreach (var eve in e.EntityValidationErrors)
                {
                    result += string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                       eve.Entry.Entity.GetType().Name, eve.Entry.State);

                    foreach (var ve in eve.ValidationErrors)
                    {
                        result += string.Format("- Property: \"{0}\", Error: \"{1}\"",
                            ve.PropertyName, ve.ErrorMessage);
                    }
                }
                throw;
            }


            // Removes every role permission that points at this Id under the report object type.
            List<security_PermissionsInRoles> rolepermissions = db.security_PermissionsInRoles.Where((r => (r.ObjectId == Id && r.ObjectType == (int)permissionObjects.report))).ToList();
            if (rolepermissions != null)
            {
                foreach (security_PermissionsInRoles rolepermission in rolepermissions)
                {
                    db.security_PermissionsInRoles.Remove(rolepermission);

                }

                db.SaveChanges();
            }

            return Json(new { Success = true });
        }

        [Log, HttpPost]
        public async Task<ActionResult> DeleteCharts(List<String> Ids)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);

            List<string> errors = new List<string>();
            string names = "";
            string folders = "";
            List<String> deletedIds = new List<String>();
            List<int> chartIds = new List<int>();
            if (Ids != null)
            {
                // Only entries matching "ChartId-" followed by digits are taken; for example
                // "ChartId-12" yields 12. Package entries are handled separately below.
                chartIds = Ids.Where(m => Regex.IsMatch(m, @"ChartId-\d+")).Select(m => int.Parse(m.Replace("ChartId-", ""))).ToList();
                foreach (int chartId in chartIds)
                {
                    // Each chart is checked for delete permission before `Chart.Delete` runs. A
                    // denial throws and stops the loop, so charts earlier in the list stay
                    // deleted.
                    Permissions.HasPermissionForActionWithException(permissions.Managefiles, chartId, (int)EDMs.action.Delete, User.Identity.Name, routeInfo);

                    Chart.Delete(chartId, User.Identity.Name, true);
                    // `names` is rebuilt on every pass from all requested chart ids still in the
                    // table. Each name is HTML-encoded into a list item.
                    names = String.Join("", db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).Select(m => m.Name).ToList().Select(n => "<li>نمودار <b>" + HttpUtility.HtmlEncode(n) + "</b></li>").ToList());
                    // `deletedIds` returns the original prefixed ids so the client can match them
                    // to its rows.
                    deletedIds.Add("ChartId-" + chartId);
                }

                List<int> packageIds = Ids.Where(m => Regex.IsMatch(m, @"PackageId-\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();

                // All requested packages are deleted in a single call, after the charts.
                Packages.DeletePackages(packageIds, User.Identity.Name, true);
                folders = String.Join("", db.tbl_Packages.Where(m => packageIds.Contains(m.Id)).Select(m => m.Name).ToList().Select(n => "<li>پوشه <b>" + HttpUtility.HtmlEncode(n) + "</b></li>").ToList());
                deletedIds.AddRange(Ids.Where(m => Regex.IsMatch(m, @"PackageId-\d+")));

            }
            db.SaveChanges();

            // The message lists the deleted charts and folders. The error block is appended only
            // when `errors` has entries.
            String message = @"موارد زیر با موفقیت حذف شدند <ul>" + names + folders + "</ul>" +
            (errors.Count == 0
            ? ""
            : String.Format("اشکالات زیر در حین حذف بوجود آمد<ul><li>{0}</li></ul>", String.Join("</li><li>", errors)));

            //get name after deleting to log
            var chartNames = db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).Select(m => m.Name).ToList();

            // The log entry records the chart names as comma-joined text, and as JSON holding an
            // array with that one list.
            await LogManager.Instance.LogAsync(
                controller: this,
                routename: "Users",
                method: "Delete",
                result: "Ok",
                text: String.Join(", ", chartNames),
                data: JsonConvert.SerializeObject(new List<string>[] { chartNames })
                );
            return Json(new { Success = true, Message = message, DeletedIds = deletedIds });
        }

        [Log, HttpPost]
        public ActionResult MoveToPackage(List<String> Ids, int? packageId)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);


            if (Ids != null)
            {
                // Ids are split into charts and packages by prefix, using the same pattern as
                // `DeleteCharts`.
                List<int> chartIds = Ids.Where(m => Regex.IsMatch(m, @"ChartId-\d+")).Select(m => int.Parse(m.Replace("ChartId-", ""))).ToList();
                List<int> packageIds = Ids.Where(m => Regex.IsMatch(m, @"PackageId-\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();

                packageIds.ForEach(m => Packages.hasEditPermission(m, (uint)permissions.Managefiles, User.Identity.Name));
                // The chart permission check receives the whole id list at once.
                Permissions.HasPermissionForActionWithException(permissions.Managefiles, chartIds, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

                // A null target is passed to `CanMove` as -1. When the move is refused, the method
                // returns without changing anything.
                if (!Packages.CanMove(packageIds, packageId ?? -1))
                    return Json(new { Success = false, Message = "امکان انتقال وجود ندارد" });

                db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).ToList().ForEach(m =>
                {
                    // A null `packageId` is stored as-is on both charts and packages.
                    m.PackageId = packageId;
                    // The signature is recomputed after `PackageId` changes, so it is calculated
                    // over the updated row.
                    m.Sign = Integrity.Instance.CalcSign<tbl_Charts>(m);
                });
                db.tbl_Packages.Where(m => packageIds.Contains(m.Id)).ToList().
                    ForEach(m => m.Parent = packageId);

                db.SaveChanges();
            }
            return Json(new { Success = true, FolderIds = Ids });
        }

        [Log, HttpPost]
        public ActionResult CloneCharts(List<String> Ids)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);

            // A functional right is required first. Edit rights on the chart ids are then checked
            // inside the loop.
            Permissions.HasFunctionalPermissionWithException(permissions.Managefiles, User.Identity.Name, routeInfo);

            var charts = new List<tbl_Charts>();
            if (Ids != null)
            {
                List<int> chartIds = Ids.Where(m => Regex.IsMatch(m, @"ChartId-\d+")).Select(m => int.Parse(m.Replace("ChartId-", ""))).ToList();
                string.Format("<ul><li>{0}</li></ul>",
                            String.Join("</li><li>", db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).Select(m => m.Name).ToList()));

                foreach (int chartId in chartIds)
                {
                    // Each pass checks the whole `chartIds` list, not only the current chart.
                    Permissions.HasPermissionForActionWithException(permissions.Managefiles, chartIds, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

                    // Each chart is cloned and signed, then the context is saved, one chart at a
                    // time.
                    tbl_Charts insertedChart = Chart.Clone(chartId);
                    Chart.setSign(insertedChart.Id);
                    charts.Add(insertedChart);

                    db.SaveChanges();
                }

                List<int> packageIds = Ids.Where(m => Regex.IsMatch(m, @"PackageId-\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();

                // Builds an empty list typed as {Id, Name}, so cloned packages carry an empty
                // `Pages` array of the same shape the chart items use.
                var pages = new[] { new { Id = 0, Name = "" } }.ToList();
                pages.Clear();

                var packages = packageIds.Select(m =>
                {
                    tbl_Packages p = db.tbl_Packages.Find(m);
                    // Each package is cloned under its original parent, with the chart scope.
                    return Packages.ClonePackage(p.Id, p.Parent, (int)ScopeList.CHART, User.Identity.Name);
                })
                .Select(m => new { Pages = pages, PackageId = m.Id, hasPackage = 1, PackageName = m.Name, Desc = "", UniqueName = "", Owner = "" }).ToList();

                db.SaveChanges();

                // Chart items are marked `hasPackage` 2 and package items 1. `MenuId` lists only
                // the links whose menu is loaded.
                return Json(new { Success = true, items = charts.Select(m =>
                new
                {
                    MenuId = (m.tbl_Menu_Chart.Where(n => n.tbl_Menus != null).Select(n =>
                new { n.tbl_Menus.Id, n.tbl_Menus.Name }).ToList()),
                    thisId = m.Id,
                    hasPackage = 2,
                    Name = m.Name,
                    Type = m.Type + "",
                    isCustom = m.IsCustom,
                    owner = (m.UserId == null
                            ? ""
                            : db.security_Users.Where(x => x.Id == m.UserId).FirstOrDefault()?.Username),
                    LastModifiedTime = CommonUtils.getTimeDiff(m.LastModifiedTime),
                    qMenu = true
                }), packages = packages }, JsonRequestBehavior.DenyGet);
            }
            // A null id list returns `Success` false without doing any work.
            return Json(new { Success = false });
        }

        [Log, HttpPost]
        public ActionResult CloneChart(int Id, int PageId)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(permissions.Managefiles, User.Identity.Name, routeInfo);
            Permissions.HasPermissionForActionWithException(permissions.Managefiles, Id, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

            // The clone is made first. It is then reloaded through this context so owner, user and
            // time can be set on it.
            tbl_Charts insertedChart = Chart.Clone(Id);
            db.SaveChanges();

            security_Users user = Users.getUserByUsername(User.Identity.Name);

            tbl_Charts c = db.tbl_Charts.Find(insertedChart.Id);
            c.OwnerUser = user.Id;
            c.UserId = user.Id;
            c.LastModifiedTime = DateTime.Now;
            // Any menu links the clone received are dropped and replaced by a single link to
            // `PageId`.
            List<tbl_Menu_Chart> oldMenuChart = db.tbl_Menu_Chart.
                Where(m => m.ChartId == insertedChart.Id).ToList();
            db.tbl_Menu_Chart.RemoveRange(oldMenuChart);

            db.tbl_Menu_Chart.Add(new tbl_Menu_Chart()
            {
                ChartId = insertedChart.Id,
                MenuId = PageId
            });

            db.SaveChanges();

            // The clone is signed only after its final values are saved.
            Chart.setSign(insertedChart.Id);

            // Returns the new chart id and the id of its link to `PageId`, or null when that link
            // cannot be found.
            return Json(new
            {
                Success = true,
                Id = insertedChart.Id,
                menuChartId = db.tbl_Menu_Chart.FirstOrDefault(m => m.ChartId == insertedChart.Id && m.MenuId == PageId)?.Id
            });
        }

        [HttpPost, Log, ValidateAntiForgeryToken]
        public JsonResult ChangeDatasource(int chartId, int fromDatasource, int toDatasource)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(permissions.Managefiles, chartId, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

            var chart = db.tbl_Charts.Find(chartId);
            var from = db.tbl_DataSources.Find(fromDatasource);
            var to = db.tbl_DataSources.Find(toDatasource);
            // The chart is re-linked to exactly one data source, `to`.
            chart.tbl_DataSources.Clear();
            chart.tbl_DataSources.Add(to);
            // Rewrites data-source references inside stored JSON-like text. With target 7,
            // `"datasourceId":"3"` becomes `"datasourceId":7` with no quotes, and `[id3].` becomes
            // `[id7].`. Every id is replaced, whatever its old value.
            Func<string, int, string> replace_datasource_column = (c, to_) =>
                Regex.Replace(Regex.Replace(c,
                    "\"datasourceId\":\"?\\d+\"?", string.Format("\"datasourceId\":{0}", to_)),
                    "\\[id\\d+\\]\\.", string.Format("[id{0}].", to_));
            // The same rewrite is applied to all four stored definition fields before saving.
            chart.Hierarchies = replace_datasource_column(chart.Hierarchies, toDatasource);
            chart.SeriesLevel = replace_datasource_column(chart.SeriesLevel, toDatasource);
            chart.Provisions = replace_datasource_column(chart.Provisions, toDatasource);
            chart.Detail = replace_datasource_column(chart.Detail, toDatasource);
            db.SaveChanges();

            return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
        }

        [HttpGet, Log]
        public JsonResult CheckColumns(int chartId, int fromDatasource, int toDatasource)
        {
            try
            {
                LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
                Permissions.HasPermissionForActionWithException(permissions.Managefiles, chartId, (int)EDMs.action.Edit, User.Identity.Name, routeInfo);

                var from = db.tbl_DataSources.Find(fromDatasource);
                var to = db.tbl_DataSources.Find(toDatasource);
                DataSet dataSetFrom = new DataSet();
                // Each data source's `Schema` is read as DataSet XML, and the `ColumnName` values
                // are taken from its `SchemaTable`.
                dataSetFrom.ReadXml(new System.IO.StringReader(from.Schema));
                var columnFrom = dataSetFrom.Tables["SchemaTable"].AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();
                DataSet dataSetTo = new DataSet();
                dataSetTo.ReadXml(new System.IO.StringReader(to.Schema));
                var columnTo = dataSetTo.Tables["SchemaTable"].AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();
                // The column sets must match both ways, ignoring order and duplicates. For
                // example, {A,B} against {A,C} fails because C and B are each missing on one side.
                if (columnTo.Except(columnFrom).Count() > 0 ||
                    columnFrom.Except(columnTo).Count() > 0)
                    return Json(new { Success = false, Message = "ستون‌های منابع داده منبع مبدا و مقصد با هم برابر نیستند" }, JsonRequestBehavior.AllowGet);
                else
                    return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                // Any exception in the try returns the same mismatch message, including a missing
                // data source, unreadable schema XML or an absent `SchemaTable`.
                return Json(new { Success = false, Message = "ستون‌های منابع داده منبع مبدا و مقصد با هم برابر نیستند" }, JsonRequestBehavior.AllowGet);
            }
        }


    }
}
