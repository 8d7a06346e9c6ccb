using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BLL.Process.DataProvider;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// Work on a chart's result after its query: sorting rows by a measure, keeping the top
    /// rows, and turning rows into columns.
    /// </summary>
    public static class ProviderHelper
    {
        /// <summary>
        /// Sorts the rows by the first measure that asks for it (sortOrder asc/desc with sortKey
        /// MEASURE) and keeps the Top rows of the first level that has one; other results are
        /// returned as they are.
        /// </summary>
        public static string sortMeasureAndCalcTop(ChartInfo chartInfo, string json, ResultRow[] resultRows)
        {
            var result = JObject.Parse(json);
            if (result.Value<bool?>("result") != true || result.Value<int?>("isPivot") < 0)
                return json;
            var matrix = (JArray)result["matrix"];
            var data = (JArray)result["series"]["data"];
            var rows = matrix.Select((m, i) => new { m, d = data[i] }).ToList();
            var measures = chartInfo.SeriesLevel ?? new List<HierarchyInfo>();
            var sortBy = measures.FindIndex(m => m.sortKey == "MEASURE" && !string.IsNullOrEmpty(m.sortOrder));
            if (sortBy >= 0)
            {
                double value(JToken d) => double.TryParse((string)d[sortBy], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.MinValue;
                rows = string.Equals(measures[sortBy].sortOrder, "desc", StringComparison.OrdinalIgnoreCase)
                    ? rows.OrderByDescending(r => value(r.d)).ToList()
                    : rows.OrderBy(r => value(r.d)).ToList();
            }
            var top = (chartInfo.Hierarchies ?? new List<HierarchyInfo>()).Select(m => m.Top ?? 0).FirstOrDefault(m => m > 0);
            if (top > 0)
                rows = rows.Take(top).ToList();
            if (sortBy < 0 && top <= 0)
                return json;
            result["matrix"] = new JArray(rows.Select(r => r.m));
            result["series"]["data"] = new JArray(rows.Select(r => r.d));
            result["data"] = new JArray(rows.Select(r => r.d));
            return result.ToString(Formatting.None);
        }

        /// <summary>
        /// With chartProp.info.transpose in the chart's Detail, the measures become the rows
        /// and the rows the measures (of a result of one level).
        /// </summary>
        public static Dictionary<string, object> transpose(ChartInfo chartInfo, Dictionary<string, object> history)
        {
            var detail = JsonConvert.DeserializeObject<ChartDetail>(chartInfo.Detail ?? "{}");
            if (detail?.chartProp?.info?.transpose != true || !history.ContainsKey("series") || !(history["matrix"] is object[] matrix))
                return history;
            var series = (Dictionary<string, object>)history["series"];
            var labels = ((object[])series["labels"]).Select(m => m as string).ToList();
            var data = ((object[])series["data"]).Select(r => ((object[])r).ToList()).ToList();
            var captions = matrix.Select(m => string.Join(" - ", ((object[])((Dictionary<string, object>)m)["captions"]).Select(c => c as string))).ToList();
            history["matrix"] = labels.Select(l => new Dictionary<string, object> { { "captions", new[] { l } }, { "values", new[] { l } } }).ToArray();
            series["labels"] = captions.ToArray();
            series["data"] = labels.Select((l, j) => data.Select(r => r[j]).ToArray()).ToArray();
            return history;
        }
    }
}
