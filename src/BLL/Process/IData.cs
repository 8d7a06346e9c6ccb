using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Something that computes a chart's result as JSON: given the chart, the page's filters,
    /// the drill-down steps and the viewer's variables.
    /// </summary>
    public interface IData
    {
        void SetChartInfo(ChartInfo chartInfo, CancellationToken cancellationToken, bool isCombo = false);
        void SetGlobalFilters(List<UsersProperty> filters);
        Task<string> getResult(Stack<KeyValue> drillDown, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel = null);
    }
}
