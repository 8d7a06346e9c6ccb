using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using Newtonsoft.Json;

namespace Web.api
{
    /// <summary>
    /// Charts' data for alerts and exports.
    /// </summary>
    public partial class AlertController : ApiController
    {
        /// <summary>
        /// The chart's result with the filters given (for a user, who must be allowed to view
        /// the chart; without one, as the chart stands).
        /// </summary>
        public static async Task<BLL.Process.Alert.ChartResult> getChartData(ChartInfo ChartInfo, ChartDetail chartDetail, LogManager.RouteInfo routeInfo, string Username, List<UsersProperty> filters = null)
        {
            if (!string.IsNullOrEmpty(Username))
                Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DashboardObject, ChartInfo.Id, Permissions.ActionType.View, Username, routeInfo);
            var provider = new GetTableResult(Username, null, null, true, false);
            provider.SetChartInfo(ChartInfo, CancellationToken.None);
            provider.SetGlobalFilters(filters);
            var json = await provider.getResult(new Stack<KeyValue>(), null, routeInfo);
            return JsonConvert.DeserializeObject<BLL.Process.Alert.ChartResult>(json);
        }
    }
}
