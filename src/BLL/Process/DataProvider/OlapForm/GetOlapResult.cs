using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BLL.Process.DataSource;
using BLL.Security;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process.DataProvider.OlapForm
{
    /// <summary>
    /// A chart of an OLAP cube (a source of Type 1 without a query): an MDX query on the cube
    /// (CubeName) of the source's Analysis Services server, its levels (unique names, limited to
    /// their Members) on rows, its measures on columns, the chart's conditions and the drill-down
    /// steps as the slicer. A chart in OLAP mode whose source is kept as a table is computed in
    /// SQL as any other.
    /// </summary>
    public class GetOlapResult : GetTableResult
    {
        public GetOlapResult(string username, ResultRow[] resultRows)
            : base(username, null, resultRows, true, false)
        {
        }

        protected override async Task<Dictionary<string, object>> Compute(Stack<KeyValue> drillDown, List<UsersProperty> userVariable, int rowCount)
        {
            var source = new DataSourceAddMsOlap(chartInfo.DataSourceId, null);
            if (source.Type != (int)DataSourceType.Olap || !string.IsNullOrEmpty(source.Query))
                return await base.Compute(drillDown, userVariable, rowCount);

            var steps = DrillSteps(drillDown);
            var levels = (chartInfo.Hierarchies ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            var measures = (chartInfo.SeriesLevel ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            if (levels.Count > 1)
                levels.RemoveAll(m => steps.Any(s => s.Key == m.Name || s.Key == m.formula));
            var mdx = Mdx(levels, measures, steps);
            Chart.isOlap = true;
            Chart.QueryUnique = mdx;

            var output = new Dictionary<string, object>
            {
                ["command"] = mdx,
                ["FinalWhereList"] = FinalWhereList,
                ["CurrentDimName"] = levels.Select(m => m.Name).ToList(),
                ["errorMessage"] = ""
            };
            var rows = new List<DimensionInfo>();
            var data = new List<List<string>>();
            try
            {
                using (var connection = AnalysisHelper.Connect(source.GetConnectionString(0)))
                {
                    var cells = new AdomdCommand(mdx, connection).ExecuteCellSet();
                    var positions = levels.Count > 0 && cells.Axes.Count > 1 ? cells.Axes[1].Positions.Cast<Position>().ToList() : new List<Position> { null };
                    for (var r = 0; r < positions.Count; r++)
                    {
                        var members = positions[r]?.Members.Cast<Member>().ToList() ?? new List<Member>();
                        rows.Add(new DimensionInfo { captions = members.Select(m => m.Caption).ToList(), values = members.Select(m => m.UniqueName).ToList() });
                        data.Add(Enumerable.Range(0, measures.Count).Select(c =>
                        {
                            var value = positions[r] == null ? cells.Cells[c].Value : cells.Cells[c, r].Value;
                            return value == null ? null : System.Convert.ToString(value, CultureInfo.InvariantCulture);
                        }).ToList());
                    }
                }
            }
            catch (System.Exception e) when (e is AdomdException || e is UserErrorException)
            {
                output["result"] = false;
                output["errorMessage"] = e.Message;
                return output;
            }
            output["result"] = true;
            output["rowCount"] = rows.Count;
            output["matrix"] = rows;
            output["headers"] = levels.Select(m => m.Name).Concat(measures.Select(m => m.Name)).ToList();
            output["ColumnIsNumeric"] = levels.Select(m => m.IsNumeric).Concat(measures.Select(m => true)).ToList();
            output["isPivot"] = 1;
            output["series"] = new { labels = measures.Select(m => m.Name).ToList(), data };
            output["data"] = data;
            return output;
        }

        /// <summary>
        /// The MDX of the chart: measures on columns, the levels crossed on rows, the members its
        /// conditions keep and the drill-down steps' members as the slicer.
        /// </summary>
        private string Mdx(List<HierarchyInfo> levels, List<HierarchyInfo> measures, List<KeyValuePair<string, string>> steps)
        {
            string set(HierarchyInfo h) => h.Members?.Count > 0 ? "{" + string.Join(", ", h.Members) + "}" : "{" + h.formula + ".MEMBERS}";
            var slicer = (chartInfo.Where ?? new List<HierarchyInfo>()).Where(m => m.Members?.Count > 0).Select(set)
                .Concat(steps.Where(s => !string.IsNullOrEmpty(s.Value)).Select(s => "{" + s.Value + "}")).ToList();
            return "SELECT NON EMPTY {" + string.Join(", ", measures.Select(m => m.formula)) + "} ON COLUMNS"
                + (levels.Count > 0 ? ", NON EMPTY " + string.Join(" * ", levels.Select(set)) + " ON ROWS" : "")
                + " FROM [" + (chartInfo.CubeName ?? "").Replace("]", "]]") + "]"
                + (slicer.Count > 0 ? " WHERE (" + string.Join(", ", slicer) + ")" : "");
        }
    }
}
