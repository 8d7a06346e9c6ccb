using System.Collections.Generic;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Security;

namespace BLL.Process.DataProvider.OlapForm
{
    /// <summary>
    /// A chart of an OLAP cube (a source of Type 1 without a query). Its results come from the
    /// analytical model, which this program does not reach for charts: asking for one answers
    /// that the cube is not available.
    /// </summary>
    public class GetOlapResult : GetTableResult
    {
        public GetOlapResult(string username, ResultRow[] resultRows)
            : base(username, null, resultRows, true, false)
        {
        }

        public override Task<string> getResult(Stack<KeyValue> drillDown, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel = null)
        {
            throw new UserErrorException("مکعب OLAP این نمودار در دسترس نیست");
        }

        public override Task<string> GetChart(int id, string username, LogManager.RouteInfo routeInfo)
        {
            throw new UserErrorException("مکعب OLAP این نمودار در دسترس نیست");
        }
    }
}
