using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BLL.Process.Alert
{
    /// <summary>
    /// A row an alert reports: the members of its dimensions (Name) and the values (Data) of
    /// the series (Labels).
    /// </summary>
    public class AlertRow
    {
        public List<string> Name { get; set; }
        public List<string> Data { get; set; }
        public List<string> Labels { get; set; }

        /// <summary>
        /// The row written in a format of three bracketed parts, [head][separator][item]: the
        /// head with @{k} the members (joined by " - "), then each series as the item with @{m}
        /// its label and @{n} its value, joined by the separator; e.g. "[@{k} :: ][,][@{m}:@{n}]"
        /// gives "Tehran :: Sales:120,Count:4". A format of another shape only has @{k} replaced.
        /// </summary>
        public string ToString(string format)
        {
            var key = string.Join(" - ", Name ?? new List<string>());
            var match = Regex.Match(format ?? "", @"^\[(.*?)\]\[(.*?)\]\[(.*)\]$", RegexOptions.Singleline);
            if (!match.Success)
                return (format ?? "").Replace("@{k}", key);
            var labels = Labels ?? new List<string>();
            var data = Data ?? new List<string>();
            var items = labels.Select((label, i) => match.Groups[3].Value.Replace("@{m}", label).Replace("@{n}", i < data.Count ? data[i] : ""));
            return match.Groups[1].Value.Replace("@{k}", key) + string.Join(match.Groups[2].Value, items);
        }
    }

    /// <summary>
    /// A row an alert reports, with how the chart shows each of its series.
    /// </summary>
    public class AlertResultRow : AlertRow
    {
        public List<SeriesSettings> props { get; set; }
    }
}
