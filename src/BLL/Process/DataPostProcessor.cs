using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// Measures computed from a chart's other measures after its query.
    /// </summary>
    public static class DataPostProcessor
    {
        private class CalculatedField
        {
            public string name { get; set; }
            /// <summary>
            /// Arithmetic on the measures, named in brackets, e.g. [amount] / [count] * 100.
            /// </summary>
            public string expression { get; set; }
        }

        /// <summary>
        /// Adds the calculatedFields of the chart's Detail to the result as measures, each row's
        /// value computed from that row's measures (empty where it can't be).
        /// </summary>
        public static string CalculatedFields(string json, string detail)
        {
            var fields = JObject.Parse(string.IsNullOrEmpty(detail) ? "{}" : detail)["calculatedFields"]?.ToObject<List<CalculatedField>>();
            if (fields == null || fields.Count == 0)
                return json;
            var result = JObject.Parse(json);
            if (result.Value<bool?>("result") != true || result["series"] == null)
                return json;
            var labels = (JArray)result["series"]["labels"];
            var data = (JArray)result["series"]["data"];
            var table = new DataTable { Locale = CultureInfo.InvariantCulture };
            foreach (var f in fields.Where(m => !string.IsNullOrEmpty(m.name) && !string.IsNullOrEmpty(m.expression)))
            {
                foreach (JArray row in data)
                {
                    var expression = f.expression;
                    for (int i = 0; i < labels.Count; i++)
                        expression = expression.Replace("[" + (string)labels[i] + "]", "(" + ((string)row[i] ?? "0") + ")");
                    string value;
                    try
                    {
                        value = Convert.ToString(table.Compute(expression, ""), CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        value = null;
                    }
                    row.Add(value);
                }
                labels.Add(f.name);
            }
            result["data"] = data.DeepClone();
            return result.ToString(Formatting.None);
        }
    }
}
