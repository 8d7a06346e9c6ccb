/*
 * Serves the KPI screens over HTTP: reading a project's KPI tree with computed values, searching
 * and showing single KPIs, previewing and deleting their stored values, and creating, editing,
 * scheduling and deleting KPIs. Every action first checks the caller's KPI functional permission
 * for the current route, either inline or through checkPermission. Each action then opens its own
 * DashboardAppDataEntities context and disposes it before returning. AddKpi registers an external
 * job whose URL points back at scheduleData, which refreshes the KPI's data through
 * KpiManagementController.
 */
using BLL;
using BLL.KPI;
using BLL.KPI.KpiModels;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataSource;
using BLL.Security;
using BLL.Vaset;
using EDMs;
using Newtonsoft.Json;
using solmerio.BLL.Process;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Web.api
{

    public class KpisController : ApiController
    {
        [HttpGet]
        public object kpiTree(int id)
        {

            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);

            using (var db = new DashboardAppDataEntities())
            {

                //Find KPIs

                var kpis = db.kpi_Kpis.Where(m => m.Project == id).ToList().Select(m => new KpiModel(m)).ToList();
                // Top-level KPIs of the tree, in the order they are placed.
                List<KpiModel> list = new List<KpiModel>();

                // Every KPI placed so far, keyed by id, so a child can find its parent's node.
                Dictionary<int, KpiModel> dic = new Dictionary<int, KpiModel>();

                //tree
                var max = kpis.Count * 3;
                // Counts passes. If a parent cycle means no KPI can ever be placed, the loop
                // throws once n exceeds three times the KPI count instead of spinning forever.
                var n = 0;
                while (kpis.Count > 0)
                {
                    // Prefer a KPI whose parent is 0 or already placed. Otherwise take one whose
                    // parent is not among the remaining KPIs. If only parent cycles remain,
                    // kpis.First() is taken, neither branch below matches, nothing is removed and
                    // the guard eventually throws.
                    var kpi = kpis.FirstOrDefault(m => m.parent == 0 || dic.ContainsKey(m.parent)) ?? kpis.FirstOrDefault(m => !kpis.Any(p => p.id == m.parent)) ?? kpis.First();
                    if (n++ > max) throw new UserErrorException("max loop reached!");

                    //Root Kpi, or one whose parent is outside the project
                    if (kpi.parent == 0 || !dic.ContainsKey(kpi.parent) && !kpis.Any(p => p.id == kpi.parent))
                    {
                        // Recording it here lets its children attach on later passes.
                        dic.Add(kpi.id, kpi);
                        list.Add(kpi);
                        kpis.Remove(kpi);
                    }

                    // Runs only for a KPI whose parent is already placed. A KPI taken by the
                    // branch above has parent 0 or an unplaced parent, so it is never attached
                    // twice.
                    if (kpi.parent != 0 && dic.ContainsKey(kpi.parent))
                    {
                        if (dic[kpi.parent].kpis == null)
                            dic[kpi.parent].kpis = new List<KpiModel>();

                        dic[kpi.parent].kpis.Add(kpi);

                        dic.Add(kpi.id, kpi);

                        kpis.Remove(kpi);
                    }
                }


                // Declared as null first so the lambda can call itself recursively.
                Func<List<KpiModel>, List<KpiModel>> sort = null;

                sort = input =>
                {
                    // Leaves keep a null kpis list, so recursion stops here and they stay null
                    // rather than becoming empty.
                    if (input == null) return null;

                    input.ForEach(item =>
                    {
                        // Children are sorted and valued before their parent, depth first.
                        item.kpis = sort(item.kpis);
                        // Only leaves get a value from the database. Parents keep whatever value
                        // KpiModel set.
                        if ((item.kpis?.Count ?? 0) == 0)
                            item.value = KpiHelper.GetKpiDbValue(db, item);
                    });

                    // Returns a new list ordered by order. Children are already rewritten in place
                    // by the ForEach above.
                    return input.OrderBy(m => m.order).ToList();
                };

                list = sort(list);


                var project = db.kpi_Projects.FirstOrDefault(m => m.Id == id);

                return new { list, project = new { name = project.Name } };
            }
        }

        [HttpGet]
        public object kpi(int id)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);


            using (var db = new DashboardAppDataEntities())
            {

                // Materialized before projection so the KpiModel constructor runs in memory, not
                // in the LINQ to Entities query.
                var kpi = db.kpi_Kpis.Where(m => m.Id == id).ToList().Select(m => new KpiModel(m)).FirstOrDefault();

                kpi.value = KpiHelper.GetKpiDbValue(db, kpi);
                return new { data = kpi };
            }
        }

        [HttpGet]
        public object kpis(string query = null)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);


            using (var db = new DashboardAppDataEntities())
            {

                // KPIs in link mode are excluded from search results.
                var q = db.kpi_Kpis.Where(m => m.DataMode != "link");

                if (!string.IsNullOrEmpty(query))
                {
                    query = CommonUtils.NormilizePersian(query);
                    // Inside the query, the stored name gets these character replacements before
                    // the substring match, so variant letter forms in stored names can match the
                    // normalized query.
                    q = q.Where(m => m.Name.Replace("ي", "ی").Replace("إ", "ا").Replace("ؤ", "و").Replace("أ", "ا").Replace("ك", "ک").Contains(query));
                }

                // At most 100 matches are returned, in database order.
                var kpis = q.Take(100).ToList().Select(m => new KpiModel(m)).ToList();

                return new { data = kpis };
            }
        }

        [HttpGet]
        public object getname(int id)
        {

            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);

            using (var db = new DashboardAppDataEntities())
            {
                // Returns the whole KpiModel, not just its name.
                var kpi = new KpiModel(db.kpi_Kpis.FirstOrDefault(m => m.Id == id));

                return new { data = kpi };
            }
        }


        [HttpGet]
        public object sampleData(int id)
        {


            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);


            using (var db = new DashboardAppDataEntities())
            {
                var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == id);

                //load dims

                    var dims = db.kpi_Kpi_Dimention.Where(m => m.kpiId == id).Select(m => "[" + m.kpi_Dimentions.Name.Replace("]", "]]") + "]").ToList();
                string dimColumns = string.Join(", ", dims);

                // The leading comma is added only when there are dimensions. With none, the select
                // list ends at the date column.
                if (!string.IsNullOrEmpty(dimColumns))
                    dimColumns = ", " + dimColumns;

                // The id is passed as a parameter. Only the column list is formatted into the SQL
                // text.
                var result = EfCoreHelper.RawSqlQueryDic(string.Format("Select [Id] as [#], [Value]as [مقدار],[PersianDate] as [تاریخ] {0} from [dbo].[kpi_Values] where KpiId=@id", dimColumns), db, new SqlParameter("@id", id));
                // Each row becomes its column values as strings, with database nulls kept as null.
                var values = result.Select(m => m.Select(d => d.Value?.ToString())).ToList();
                // Column names are taken from the first row, so header is null when the KPI has no
                // values.
                var header = result.Select(m => m.Select(d => d.Key?.ToString()).ToList()).FirstOrDefault();

                return new { values, header };
            }
        }

        [HttpPost]
        public object removeKpiValue(RemoveModel model)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);


            using (var db = new DashboardAppDataEntities())
            {
                var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == model.id);

                // Both the KPI id and the row id must match, so a row from another KPI is never
                // deleted through this call.
                string sql = "delete from [dbo].[kpi_Values] where KpiId=@id and Id=@row";

                db.Database.ExecuteSqlCommand(sql, new SqlParameter("@id", model.id), new SqlParameter("@row", model.rowId));

                return new { data = true };
            }
        }
        [HttpPost]
        public object removeKpiAllValue(RemoveModel model)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);


            using (var db = new DashboardAppDataEntities())
            {
                var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == model.id);

                // Deletes every stored value of the KPI but keeps the KPI row itself.
                string sql = "delete from [dbo].[kpi_Values] where KpiId=@id";

                db.Database.ExecuteSqlCommand(sql, new SqlParameter("@id", model.id));

                return new { data = true };
            }
        }


        [HttpPost]
        public void deleteKpi(int id)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);

            using (var db = new DashboardAppDataEntities())
            {
                Action<int> Delete = null;
                Delete = i =>
                {
                    // Children are read before the parent is removed. Removals are only staged
                    // until SaveChanges.
                    var kpis = db.kpi_Kpis.Where(m => m.Parent == i).ToList();
                    var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == i);
                    if (kpi != null)
                    {
                        db.kpi_Kpis.Remove(kpi);
                    }

                    kpis.ForEach(m =>
                    {
                        // Recurses into each child, so the whole subtree under id is removed.
                        Delete(m.Id);
                    });
                };

                Delete(id);

                // A single SaveChanges deletes the whole subtree at once.
                db.SaveChanges();
            }

        }


        [HttpPost]
        public object AddKpi(ExtendedKpiModel emodel)
        {
            checkPermission();

            var model = emodel.model;
            // A KPI must belong to a project or have a parent. If both are 0, it is rejected.
            if (model.parent == 0 && model.project == 0)
                throw new UserErrorException("شاخص محدوده یا پدر مشخصی ندارد");

            using (var entities = new DashboardAppDataEntities())
            using (var dbTransaction = entities.Database.BeginTransaction())
            {
                try
                {

                    var kpi = new EDMs.kpi_Kpis();
                    // An id of 0 means create. Project is set only on creation and stays unchanged
                    // on edit.
                    if (model.id == 0)
                    {
                        entities.kpi_Kpis.Add(kpi);
                        kpi.Project = model.project;

                    }
                    else
                        kpi = entities.kpi_Kpis.FirstOrDefault(m => m.Id == model.id);

                    // A missing aggregation is stored as avg, and the returned model carries that
                    // default too.
                    if (string.IsNullOrEmpty(model.aggregation))
                        model.aggregation = "avg";

                    kpi.Name = model.name;
                    kpi.Desc = model.desc;
                    kpi.Parent = model.parent;
                    kpi.Period = model.period;
                    kpi.Aggregation = model.aggregation;
                    kpi.Weight = model.weight;
                    kpi.DataMode = model.dataMode;
                    kpi.Link = model.link;

                    if (model.start != null)
                        kpi.Start = IntervalFetchHelper.stringToDate(model.start, new IntervalFetchModel() { dateType = "jalali-date" });

                    if (model.end != null)
                        kpi.End = IntervalFetchHelper.stringToDate(model.end, new IntervalFetchModel() { dateType = "jalali-date" });

                    // The dimension links are replaced by the posted list. A null dims leaves the
                    // KPI with none.
                    kpi.kpi_Kpi_Dimention.Clear();
                    model.dims?.Select(m => new EDMs.kpi_Kpi_Dimention() { DimentionId = m.id }).ToList().ForEach(m => kpi.kpi_Kpi_Dimention.Add(m));


                    if (emodel.detail?.schedule != null)
                    {
                        if (kpi.Id == 0)
                            entities.SaveChanges(); // a new KPI's id first: its job names it

                        // The job calls back scheduleData with this KPI's id and the signed-in
                        // user name.
                        var inTargetUrl = DatasourcesController.getPreLink(this.ActionContext.Request.RequestUri, "addkpi", "scheduleData");
                        var targetUrl = string.Format("{0}?id={1}&username={2}", inTargetUrl, kpi.Id, this.User.Identity.Name);

                        var curlPath = HttpContext.Current.Server.MapPath("~/curl/curl.exe");
                        // Any job named by the previous jobGuid is dropped and a new one is saved.
                        // Its returned guid is written into detail before detail is serialized, so
                        // Detail keeps the current job.
                        var jobGuid = DataSources.DropAndSaveSchedule_v2(string.Format("solmerio_kpi_{0}", kpi.Id), emodel.detail?.schedule, emodel.detail?.schedule?.jobGuid, targetUrl, curlPath);
                        emodel.detail.schedule.jobGuid = jobGuid;
                    }



                    kpi.Detail = JsonConvert.SerializeObject(emodel.detail);


                    // This save and the earlier one run inside the transaction, so the rollback
                    // below undoes them if the link step or job setup throws.
                    entities.SaveChanges();

                    // The returned model carries the id assigned to a new KPI.
                    model.id = kpi.Id;
                    // Linking runs only after the KPI has an id, and its changes are saved by the
                    // next SaveChanges.
                    if (model.dataMode == "link")
                        KpiHelper.link(entities, kpi.Id, (kpi.Link ?? 0));

                    entities.SaveChanges();
                    dbTransaction.Commit();
                    return model;
                }
                catch (Exception)
                {
                    dbTransaction.Rollback();
                    throw;
                }

            }


        }


        /// <summary>
        /// This is the target the scheduled job calls. It checks the same KPI permission before
        /// refreshing data.
        /// </summary>
        [HttpGet]
        async public Task<IHttpActionResult> scheduleData(int id, string username)
        {
            checkPermission();
            // read as the signed-in caller, as processChartData does, not as the user named in the address
            await KpiManagementController.processChartDataImpl(id, User.Identity.Name);
            return Ok(new { data = true });
        }

        [HttpGet]
        public object kpiDetail(int id)
        {
            checkPermission();


            using (var db = new DashboardAppDataEntities())
            {
                var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == id);
                // An unknown id yields a null response body instead of an error.
                if (kpi == null)
                    return null;

                return JsonConvert.DeserializeObject<KpiDetail>(kpi.Detail);
            }


        }

        /// <summary>
        /// Same check the other actions perform inline: the caller's KPI functional permission for
        /// this route.
        /// </summary>
        private void checkPermission()
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(CustomUserManager.KPIs, User.Identity.Name, route);
        }


        public class LinkModel
        {
            public int id { get; set; }
            public int linkTo { get; set; }


        }

        /// <summary>
        /// id is the KPI id and rowId is the Id of one row in kpi_Values. rowId is only used by
        /// removeKpiValue.
        /// </summary>
        public class RemoveModel
        {
            public int id { get; set; }
            public int rowId { get; set; }

        }

    }

}
