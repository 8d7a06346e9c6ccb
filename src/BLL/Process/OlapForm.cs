using BLL.Process.DataProvider;

namespace BLL.Process
{
    /// <summary>
    /// Charts of OLAP cubes under the name the chart data uses.
    /// </summary>
    public static class OlapForm
    {
        public class GetOlapResult : DataProvider.OlapForm.GetOlapResult
        {
            public GetOlapResult(string username, ResultRow[] resultRows)
                : base(username, resultRows)
            {
            }
        }
    }
}
