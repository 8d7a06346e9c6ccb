using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using BLL.Process.DataProvider;

namespace BLL.Process
{
    /// <summary>
    /// A combined chart: the results of its charts side by side, rows matched by their captions.
    /// </summary>
    public class ComboKpi
    {
        /// <summary>
        /// The rows of all the charts (captions joined by " - ", in the order first met), their
        /// measures one after another (labels), and each row's values (null where a chart has
        /// no such row).
        /// </summary>
        public Dictionary<string, object> combineResultBaseOnString(List<JsonResult> results, Combo combo)
        {
            var parts = results.Where(m => m?.Data is Dictionary<string, object>).Select(m => (Dictionary<string, object>)m.Data).ToList();
            var keys = new List<string>();
            var matrix = new List<object>();
            var tables = parts.Select(part =>
            {
                var rows = ((object[])part["matrix"]).Select(m => string.Join(" - ", ((object[])((Dictionary<string, object>)m)["captions"]).Select(c => c as string))).ToList();
                var series = (Dictionary<string, object>)part["series"];
                var data = ((object[])series["data"]).Select(r => ((object[])r).ToList()).ToList();
                for (int i = 0; i < rows.Count; i++)
                    if (!keys.Contains(rows[i]))
                    {
                        keys.Add(rows[i]);
                        matrix.Add(((object[])part["matrix"])[i]);
                    }
                return new { rows, labels = ((object[])series["labels"]).ToList(), data };
            }).ToList();
            var labels = tables.SelectMany(t => t.labels).ToList();
            var combined = keys.Select(k => tables.SelectMany(t =>
            {
                var i = t.rows.IndexOf(k);
                return i < 0 ? t.labels.Select(l => (object)null) : t.data[i];
            }).ToList()).ToList();
            return new Dictionary<string, object> { { "matrix", matrix }, { "data", combined }, { "labels", labels } };
        }
    }
}
