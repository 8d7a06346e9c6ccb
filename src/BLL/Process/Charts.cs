using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.OlapForm;
using BLL.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// Runs a chart for a user: its result with the limits on aggregated values (decimal
    /// filters and Aggregations), the given column values (queryParams) as filters, and, when
    /// the chart carries a total (ChartInfo.Aggregation), each measure as a percentage of it.
    /// </summary>
    public class Charts
    {
        private readonly string username;
        private readonly List<DecimalFilter> decimalFilters;
        private readonly List<KeyValue> queryParams;
        private ChartInfo chartInfo;
        private CancellationToken cancellationToken;

        /// <summary>
        /// True for a chart drawn as such; false for its data alone.
        /// </summary>
        public bool isChart { get; set; }
        public List<AggregationFilter> Aggregations { get; set; }

        public Charts(string username, List<DecimalFilter> value = null, List<KeyValue> queryParams = null)
        {
            this.username = username;
            this.decimalFilters = value ?? new List<DecimalFilter>();
            this.queryParams = queryParams ?? new List<KeyValue>();
        }

        public void SetChartInfo(ChartInfo chartInfo, CancellationToken cancellationToken, bool isCombo = false)
        {
            this.chartInfo = chartInfo ?? throw new UserErrorException("نمودار مشخص نشده است");
            this.cancellationToken = cancellationToken;
        }

        private GetTableResult Provider(int chartInPageId)
        {
            GetTableResult provider = chartInfo.selectedOption == 1
                ? new GetOlapResult(username, null)
                : new GetTableResult(username, null, null, isChart, false);
            provider.chartInPageId = chartInPageId;
            provider.SetChartInfo(chartInfo, cancellationToken);
            var limits = decimalFilters.ToList();
            if (Aggregations != null)
                limits.AddRange(Aggregations.Select(m => new DecimalFilter
                {
                    datasourceId = m.dataSourceId,
                    where = string.Format(" {0} {1} {2}", m.aggregationField, m.inquality == "1" ? ">=" : "<=", m.aggregationValue)
                }));
            provider.DecimalFilters = limits;
            provider.SetGlobalFilters(queryParams.Where(m => !string.IsNullOrEmpty(m.key)).Select(m => new UsersProperty
            {
                Key = m.key,
                Value = new List<string> { m.value },
                ValuesType = UsersProperty.ValuesTypeEnum.KeyValueList
            }).Concat(chartInfo.globalFilters ?? new List<UsersProperty>()).ToList());
            return provider;
        }

        /// <summary>
        /// The chart's result as a dictionary (matrix, series, ...), with its title.
        /// </summary>
        public async Task<Dictionary<string, object>> RunChart(int chartInPageId, string dataSource, string cubeType)
        {
            var json = await Provider(chartInPageId).getResult(new Stack<KeyValue>(), null, null);
            var output = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
            output["title"] = chartInfo.Title;
            if (double.TryParse(chartInfo.Aggregation, NumberStyles.Float, CultureInfo.InvariantCulture, out var total) && total != 0
                && output.TryGetValue("data", out var data) && data is object[] rows && output.ContainsKey("series"))
            {
                output["aggregation"] = total;
                output["percent"] = rows.Select(r => ((object[])r).Select(v => double.TryParse(v as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? (object)(x * 100 / total) : null).ToArray()).ToArray();
            }
            return output;
        }

        /// <summary>
        /// The chart's result as a table: column names and rows (of a chart drawn as such without
        /// measures, its members: each row's captions, then its values).
        /// </summary>
        public async Task<DataProvider.ChartResult> getChartResult()
        {
            var json = await Provider(-1).getResult(new Stack<KeyValue>(), null, null);
            var result = JsonConvert.DeserializeObject<Alert.ChartResult>(json);
            if (!result.result)
                throw new UserErrorException(JObject.Parse(json).Value<string>("errorMessage") ?? "خطا در اجرای نمودار");
            return new DataProvider.ChartResult
            {
                headers = result.headers ?? new List<string>(),
                data = result.isPivot > -1
                    ? result.matrix.Select((m, i) => m.captions.Concat(result.series.data[i]).ToList()).ToList()
                    : isChart ? result.matrix.Select(m => m.captions.Concat(m.values).ToList()).ToList()
                    : result.nonPivotMatrix ?? new List<List<string>>()
            };
        }
    }
}
