using System.Collections.Generic;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.DataSource;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Refreshes of data sources run in the background after a change of the rows they are
    /// made from.
    /// </summary>
    public class ProcessScheduler
    {
        private static readonly ProcessScheduler instance = new ProcessScheduler();

        public static ProcessScheduler GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Starts a refresh of each data source (force: even one refreshed lately), one after the
        /// other, without waiting; a failure is logged.
        /// </summary>
        public void scheduleCreate(List<long> ids, DashboardAppDataEntities db, LogManager.RouteInfo routeInfo, bool force)
        {
            var list = new List<long>(ids ?? new List<long>());
            Task.Run(async () =>
            {
                foreach (var id in list)
                {
                    try
                    {
                        await RefreshManager.GetInstance().Refresh(new RefreshManager.Request { DatasourceId = id, SessionUsername = routeInfo?.username }, force, routeInfo);
                    }
                    catch (System.Exception e)
                    {
                        await LogManager.Instance.Log(routeInfo, "Datasources", "Refresh", "Failed", id.ToString(), e.Message);
                    }
                }
            });
        }
    }
}
