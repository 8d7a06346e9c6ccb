using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Script.Serialization;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.OlapForm;
using BLL.Security;
using Newtonsoft.Json;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        /// <summary>
        /// The provider of the last chart computed for the pages (replaced by the kind a new
        /// chart needs), and the values picked in results.
        /// </summary>
        public static GetTableResult result = new GetTableResult(null, null, null);
        public static List<ResultRow> results = new List<ResultRow>();
        private static readonly object resultLock = new object();

        /// <summary>
        /// Numbers the chart data uses, by name.
        /// </summary>
        public static class enums
        {
            public enum ModuleName { chart = BLL.Dashboard.ObjectType.DashboardObject }
            public enum EnumAction { view = Permissions.PermissionType.View, dashboard = Permissions.PermissionType.Edit }
            public enum DataSource { olap = BLL.Process.DataSource.DataSourceType.Olap }
            public enum DataSourceModelType { Sql = 0, Pivot = 2 }
            public enum ValueType { formula = UsersProperty.ValuesTypeEnum.Formula }
            public enum Chart { other = 0 }
            public enum Translate { chart = BLL.Process.Messages.ObjectType.Chart }
        }

        /// <summary>
        /// getData for callers that have no cancellation token. A chart named only by its id
        /// (chartId, no ChartInfo) is computed as stored for variableUsername, with the filters
        /// given (globalFilters) and at most rowCount rows; on a form's data source, with the ids
        /// of the rows it shows (formIds).
        /// </summary>
        [NonAction]
        public async Task<Dictionary<string, object>> getData(ChartDataModel dataModel)
        {
            if (dataModel.ChartInfo != null || dataModel.chartId == -1)
                return await getData(dataModel, CancellationToken.None);
            var info = ChartInfo.GetChartInfo(dataModel.chartId);
            var provider = info.selectedOption == 1 ? new GetOlapResult(dataModel.variableUsername, null) : new GetTableResult(dataModel.variableUsername, null, null);
            provider.SetChartInfo(info, CancellationToken.None);
            provider.SetGlobalFilters(dataModel.globalFilters);
            var output = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(
                await provider.getResult(new Stack<KeyValue>(), null, null, dataModel));
            output["title"] = info.Title;
            using (var db = new EDMs.DashboardAppDataEntities())
                if (db.tbl_DataSources.Find((long)(info.DataSourceId ?? 0))?.SystemType != BLL.Forms.Tables.FormDataSourceSystemType)
                    return output;
            output["formIds"] = await FormIds(info, dataModel);
            return output;
        }

        /// <summary>
        /// The ids ([_id]) of the rows of a form's data source that a chart on it shows, behind
        /// the page's filters on its levels (otherFilters, userControlFilter: values picked on
        /// a level of the chart, by its name) and the filters given (globalFilters).
        /// </summary>
        private static async Task<object[]> FormIds(ChartInfo info, ChartDataModel dataModel)
        {
            var levels = info.GetAllHierarchyInfo().Where(m => m.Name != null).ToList();
            var filters = (dataModel.globalFilters ?? new List<UsersProperty>()).ToList();
            foreach (var f in (dataModel.otherFilters ?? new List<Filter>()).Concat(dataModel.userControlFilter ?? new List<UserControlFilter>()).Where(m => m.values?.Count > 0))
                addRelatedFilterToGlobalFilter(f, filters, levels, null);
            var rows = new GetTableResult(dataModel.variableUsername, null, null);
            rows.SetChartInfo(new ChartInfo { Id = info.Id, DataSourceId = info.DataSourceId, Where = levels,
                Hierarchies = new List<HierarchyInfo> { new HierarchyInfo { Name = "_id", formula = "[id" + info.DataSourceId + "].[_id]" } } }, CancellationToken.None);
            rows.SetGlobalFilters(filters);
            var json = await rows.getResult(new Stack<KeyValue>(), null, null, dataModel);
            return JsonConvert.DeserializeAnonymousType(json, new { nonPivotMatrix = new List<List<string>>() }).nonPivotMatrix?
                .Select(r => (object)int.Parse(r[0])).Distinct().ToArray() ?? new object[0];
        }

        public static List<UsersProperty> getGlobalFilters(List<Filter> otherFilters, List<UserControlFilter> userControlFilter,
            bool isOlap, ChartInfo chartInfo, int ChartInPageId, string username, FilterException fex)
        {
            return getGlobalFilters(otherFilters, userControlFilter, isOlap, chartInfo, ChartInPageId, username, fex, null);
        }

        /// <summary>
        /// The members of a filter control's column from its result: each row's caption (Key)
        /// and value, with the chart's title and source.
        /// </summary>
        public static object getColumnMembers(UserControlModel data)
        {
            var rows = data.chartResult?.data ?? new List<List<string>>();
            return new
            {
                result = true,
                title = data.ChartInfo?.Title,
                dataSourceId = data.ChartInfo?.DataSourceId,
                fields = rows.Where(m => m.Count > 0).Select(m => new KeyValueUpper { Key = m[0], Value = m[0] }).ToList()
            };
        }
    }
}
