using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BLL.Log;
using EDMs;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Runs refreshes of data sources one at a time per source: a request for a source that is
    /// being refreshed waits for that refresh; without forceRefresh, a source refreshed within its
    /// refresh period (AutoReresh minutes, when above 0) is not read again. A source of the
    /// analytical model has its table in the model processed again after it is read.
    /// </summary>
    public class RefreshManager
    {
        private static readonly RefreshManager instance = new RefreshManager();
        private readonly ConcurrentDictionary<long, SemaphoreSlim> locks = new ConcurrentDictionary<long, SemaphoreSlim>();

        public static RefreshManager GetInstance()
        {
            return instance;
        }

        public class Request
        {
            public long DatasourceId { get; set; }
            public tbl_DataSources Datasource { get; set; }
            public string SessionUsername { get; set; }
            public int? PartitionIndex { get; set; }
            /// <summary>
            /// What the refresh did, with the milliseconds each step took.
            /// </summary>
            public List<string> Times { get; set; } = new List<string>();
            public string ExceptionMessage { get; set; }
        }

        public Task<Request> Refresh(Request request, LogManager.RouteInfo RouteInfo)
        {
            return Refresh(request, false, RouteInfo);
        }

        public async Task<Request> Refresh(Request request, bool forceRefresh, LogManager.RouteInfo routeInfo)
        {
            var gate = locks.GetOrAdd(request.DatasourceId, _ => new SemaphoreSlim(1, 1));
            var timer = Stopwatch.StartNew();
            await gate.WaitAsync();
            try
            {
                request.Times.Add("wait=" + timer.ElapsedMilliseconds);
                using (var db = new DashboardAppDataEntities())
                {
                    var ds = db.tbl_DataSources.Find(request.DatasourceId);
                    if (ds == null)
                        throw new UserErrorException("منبع داده یافت نشد");
                    if (!forceRefresh && ds.LastRefresh.HasValue && ds.AutoReresh > 0
                        && ds.LastRefresh.Value.AddMinutes(ds.AutoReresh) > DateTime.Now)
                    {
                        request.Times.Add("fresh=" + timer.ElapsedMilliseconds);
                        return request;
                    }
                }
                await Helper.RefreshDataTable(request.DatasourceId, request.SessionUsername, forceRefresh, request.PartitionIndex, null, routeInfo);
                using (var db = new DashboardAppDataEntities())
                    OLAP.OlapHelper.RequestRefresh(db, new List<tbl_DataSources> { db.tbl_DataSources.Find(request.DatasourceId) }, routeInfo);
                request.Times.Add("refresh=" + timer.ElapsedMilliseconds);
                return request;
            }
            catch (Exception e)
            {
                request.ExceptionMessage = e.Message;
                throw;
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
