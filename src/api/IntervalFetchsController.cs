/*
 * Exposes Web API endpoints that manage interval-fetch history rows for a data source: listing
 * them, fetching one interval's data, splitting a period into many intervals and fetching them in
 * parallel, and deleting one or all intervals with their stored rows. Each endpoint checks the
 * caller's view permission on the data source before doing anything else. Adding an interval saves
 * a history row first, then calls Refresh, which drops that interval's OLAP partition, reloads the
 * data table and returns the row's updated statistics. AddAuto builds the interval list and calls
 * Add once per range, so every range takes the same save-then-refresh path.
 */
using BLL.Log;
using BLL.Process;
using static BLL.Process.CommonUtils;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using static Web.WebApiConfig;
using DataSource = BLL.Process.DataSource;

namespace Web.api
{
    public class IntervalFetchsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult Get(int id, int offset = 0, int count = 20)
        {

            var routeInfo = LogManager.GetRouteInfo(this);

            Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,

                id, (int)Permissions.Actions.View, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                // Ordering by From descending, then Skip and Take, pages the newest intervals
                // first; for example, offset 20 with count 20 returns the second page. The
                // projection runs after ToList, so the epoch conversion works on loaded DateTime
                // values rather than in the query.
                var results = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id).OrderByDescending(m => m.From).Skip(offset).Take(count).ToList().Select(m =>
                   new
                   {
                       id = m.Id,
                       duration = m.Duration,
                       effectedRows = m.EffectedRows,
                       executeDate = m.ExecuteDate.Subtract(Epoch).TotalMilliseconds,
                       from = m.From,
                       to = m.To
                   }
                 ).ToList();
                return Ok(results);
            }
        }

        [AllowAnonymous]
        [HttpGet]
        public async Task<IHttpActionResult> RefreshA(int id, string token)
        {

            // An empty token, or one that differs from the configured authentication token, gets
            // an HTTP 200 whose body carries status 401 and a message, rather than an error
            // response.
            if (string.IsNullOrEmpty(token) || AppSettings.getAuthenticateToken() != token)
            {
                return Ok(new
                {
                    status = 401,
                    content = "توکن وارد شده معتبر نمی‌باشد"
                });
            }



            return await Refresh(id, true);

        }


        [HttpGet]
        public async Task<IHttpActionResult> Refresh(int id, bool isAnonymous = false)
        {

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {


                // The id here is a history row id, not a data source id; the data source is
                // reached through the row's DatasourceId.
                tbl_IntervalFetchHistory request = db.tbl_IntervalFetchHistory.Find(id);

                var route = LogManager.GetRouteInfo(this);


                var ds = db.tbl_DataSources.Find(request.DatasourceId);

                var username = User.Identity.Name;

                // A caller who comes in anonymously through RefreshA has no identity, so the
                // permission check runs as the data source owner instead.
                if (isAnonymous && !User.Identity.IsAuthenticated)
                {
                    username = Users.getUserByUserId(ds.Owner)?.Username;
                }

                Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,
                request.DatasourceId, (int)Permissions.Actions.View, username, route);


                // The fetch parameter is built from the data source's Detail settings together
                // with this history row, and its Id names the OLAP partition removed on the next
                // line.
                DataSource.IntervalFetchParameter prm = DataSource.IntervalFetchParameter.getFormDataSource(ds.Detail, request);

                OlapHelper.DeletePartition(ds, route, prm.Id);


                // The partition is deleted before the data table is refreshed, so the refresh
                // starts without the old partition for this interval.
                await Helper.RefreshDataTable(request.DatasourceId, prm: prm, route: LogManager.GetRouteInfo(this));

                // Reload reads the row back from the database, so the Duration and EffectedRows
                // values written during the refresh are the ones returned instead of the stale
                // copies held by this context.
                db.Entry(request).Reload();

                return Ok(
                    new
                    {
                        id = request.Id,
                        duration = request.Duration,
                        effectedRows = request.EffectedRows,
                        executeDate = request.ExecuteDate.Subtract(Epoch).TotalMilliseconds,
                        from = request.From,
                        to = request.To

                    }
                    );

            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Add(Model model)
        {


            var routeInfo = LogManager.GetRouteInfo(this);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {



                Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,

                model.id, (int)Permissions.Actions.View, User.Identity.Name, routeInfo);

                var history = new tbl_IntervalFetchHistory()
                {
                    DatasourceId = model.id,
                    From = model.from,
                    To = model.to,
                    ExecuteDate = DateTime.Now,
                };

                db.tbl_IntervalFetchHistory.Add(history);
                // The history row is saved before the refresh so that it has a database Id to pass
                // to Refresh.
                db.SaveChanges();


                try
                {
                    return await Refresh(history.Id);
                }
                catch (Exception)
                {
                    // If the refresh throws, the history row is removed again and the exception is
                    // rethrown, so a failed fetch leaves no history entry behind.
                    db.tbl_IntervalFetchHistory.Remove(history);
                    db.SaveChanges();
                    throw;
                }



            }




        }
        /// <summary>
        /// Request body for Add and AddAuto; distance is each range's length in minutes, diff is
        /// the gap in minutes between one range's end and the next range's start, and connection is
        /// the most ranges fetched at once.
        /// </summary>
        public class Model
        {
            public int id { get; set; }
            public string from { get; set; }
            public string to { get; set; }
            public int distance { get; set; }
            public int diff { get; set; }
            public int connection { get; set; }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> AddAuto(Model model)
        {
            // A diff of zero or less is rejected before any work, because the range-building loop
            // below needs a positive gap.
            if (model.diff <= 0)
            {
                throw new UserErrorException("اختلاف بین افزارها نمی‌تواند صفر یا منفی باشد");
            }

            var route = LogManager.GetRouteInfo(this);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,
                model.id, (int)Permissions.Actions.View, User.Identity.Name, route);

                // Only the intervalFetch section of the data source's Detail JSON is read; it
                // controls how date strings are parsed and formatted.
                var intervalModel = JsonConvert.DeserializeAnonymousType(

                       db.tbl_DataSources.FirstOrDefault(m => m.Id == model.id).Detail,

                       new { intervalFetch = new DataSource.IntervalFetchModel() }

                );

                DateTime startDate = DataSource.IntervalFetchHelper.stringToDate(model.from, intervalModel.intervalFetch);
                DateTime endDate = DataSource.IntervalFetchHelper.stringToDate(model.to, intervalModel.intervalFetch);

                var nextIntervalDate = startDate.AddMinutes(model.distance);



                Queue<string[]> requests = new Queue<string[]>();

                // For example, from 00:00 to 02:00 with distance 30 and diff 10 gives the ranges
                // 00:00–00:30, 00:40–01:10 and 01:20–01:50; the loop then stops at start 02:00,
                // because its end 02:30 is past 02:00.
                while (nextIntervalDate <= endDate)
                {

                    requests.Enqueue(new string[]{ DataSource.IntervalFetchHelper.getDate(startDate , intervalModel.intervalFetch) ,
                                   DataSource.IntervalFetchHelper.getDate(nextIntervalDate, intervalModel.intervalFetch) });

                    startDate = nextIntervalDate.AddMinutes(model.diff);
                    nextIntervalDate = startDate.AddMinutes(model.distance);
                }

                // The leftover tail becomes a shorter final range; with an end of 02:10 in the
                // example, this adds 02:00–02:10, while with an end of exactly 02:00 nothing is
                // added.
                if (startDate < endDate)
                {
                    requests.Enqueue(new string[]{ DataSource.IntervalFetchHelper.getDate(startDate , intervalModel.intervalFetch) ,
                                   DataSource.IntervalFetchHelper.getDate(endDate, intervalModel.intervalFetch) });
                }


                // A connection value below 1 is raised to 1, so the semaphore always admits at
                // least one task.
                if (model.connection < 1)
                {
                    model.connection = 1;

                }
                SemaphoreSlim semaphore = new SemaphoreSlim(model.connection);


                var tasks = new List<Task>();

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                CancellationToken requestToken = cancellationTokenSource.Token;


                var count = requests.Count;

                var results = new List<object>();

                // Ranges are dequeued in time order. Each one waits for a free semaphore slot
                // before its task starts, so at most connection fetches run at once.
                while (requests.Count > 0)
                {

                    var range = requests.Dequeue();

                    // After any task fails, the token is cancelled, so no further ranges are
                    // started; tasks already running still finish.
                    if (requestToken.IsCancellationRequested)
                    {
                        break;
                    }


                    await semaphore.WaitAsync();

                    Debugger.LogString($"### Exe Task {String.Join("-", range)}/{count}");

                    var t = Task.Run(async () =>
                    {
                        try
                        {



                            var newModel = new Model()
                            {
                                id = model.id,
                                from = range[0],
                                to = range[1]
                            };



                            // When formulaTo or formulaFrom is set, the bound is parsed back into
                            // a date and rewritten through that formula before it is passed to
                            // Add.
                            if (!String.IsNullOrEmpty(intervalModel.intervalFetch.formulaTo))
                            {
                                newModel.to = BLL.WebResource.WebAccessibleResource.DataMatchFunction.setInput(
                                           intervalModel.intervalFetch.formulaTo, DataSource.IntervalFetchHelper.stringToDate(newModel.to, intervalModel.intervalFetch));
                            }

                            if (!String.IsNullOrEmpty(intervalModel.intervalFetch.formulaFrom))
                            {
                                newModel.from = BLL.WebResource.WebAccessibleResource.DataMatchFunction.setInput(intervalModel.intervalFetch.formulaFrom,
                                    DataSource.IntervalFetchHelper.stringToDate(newModel.from, intervalModel.intervalFetch));
                            }
                            {
                                // Each range goes through Add, which saves its own history row and
                                // refreshes it; the Content of the returned Ok result is
                                // collected.
                                var result = await Add(newModel);

                                dynamic res = ((dynamic)result).Content;

                                // Tasks finish concurrently, so additions to the shared results
                                // list are locked.
                                lock (results)
                                {
                                    results.Add(res);
                                }
                            }


                        }
                        catch (Exception ex)
                        {
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                cancellationTokenSource.Cancel();

                            }
                            throw ex;
                        }
                        finally
                        {
                            // The slot is released whether the range succeeded or failed, so the
                            // scheduling loop can never stall on a failed task.
                            semaphore.Release();
                        }

                    });

                    tasks.Add(t);



                }

                // WhenAll rethrows if any task failed, so in that case no results are returned,
                // even for ranges that succeeded.
                await Task.WhenAll(tasks);



                return Ok(new
                {
                    results
                });

            }



        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public void Delete(int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var request = db.tbl_IntervalFetchHistory.Find(id);



                var route = LogManager.GetRouteInfo(this);

                Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,

                request.DatasourceId, (int)Permissions.Actions.View, User.Identity.Name, route);


                {


                    var ds = db.tbl_DataSources.Find(request.DatasourceId);


                    // Rows loaded by this interval are marked in the data source's table by an
                    // _IntervalId column equal to the history row id, so only this interval's data
                    // is deleted.
                    var cmd = String.Format("Delete from [{0}] where {1} = {2}", ds.TableName, "_IntervalId", request.Id);

                    // The timeout is 7200 seconds, because deleting one interval's rows from a
                    // large table can take a long time.
                    db.Database.CommandTimeout = 7200;
                    db.Database.ExecuteSqlCommand(cmd);

                    db.tbl_IntervalFetchHistory.Remove(request);

                    db.SaveChanges();

                    // The OLAP partition keyed by this history id is dropped only after the table
                    // rows and the history row are gone.
                    OlapHelper.DeletePartition(ds, route, request.Id);


                }

            }

        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public void DeleteAll(int id)
        {

            var route = LogManager.GetRouteInfo(this);

            Permissions.HasPermissionForActionWithException((int)Permissions.Page.FetchDatasource,

                id, (int)Permissions.Actions.View, User.Identity.Name, route);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Removing the history rows and truncating the data table share one transaction,
                // so both commit together.
                var tran = db.Database.BeginTransaction();
                var history = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id);
                db.tbl_IntervalFetchHistory.RemoveRange(history);
                db.SaveChanges();
                // The truncate is guarded by OBJECT_ID, so a data source whose table does not
                // exist yet is cleared without error.
                db.Database.ExecuteSqlCommand(String.Format("IF OBJECT_ID('dbo.[{0}]', 'U') IS NOT NULL truncate table dbo.[{0}]", db.tbl_DataSources.Find(id).TableName));
                tran.Commit();

                // The OLAP refresh is requested after the commit, so it sees the emptied table.
                OlapHelper.RequestRefresh(db, new List<tbl_DataSources>() { db.tbl_DataSources.Find(id) }, route);
            }
        }

        /// <summary>
        /// Unix epoch used to send ExecuteDate to clients as milliseconds.
        /// </summary>
        private DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

}
