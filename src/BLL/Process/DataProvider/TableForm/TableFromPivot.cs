using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// Charts read from the program's data source tables.
    /// </summary>
    public static partial class TableFromPivot
    {
        /// <summary>
        /// The data sources a formula names (as [id&lt;n&gt;]): the names as written and their ids,
        /// in order, each once.
        /// </summary>
        public static Tuple<List<string>, List<int>> GetDatasourceInFormulaInt(string formula)
        {
            var found = Regex.Matches(formula ?? "", @"\[id(\d+)\]", RegexOptions.IgnoreCase).Cast<Match>()
                .GroupBy(m => int.Parse(m.Groups[1].Value)).ToList();
            return Tuple.Create(found.Select(g => g.First().Value).ToList(), found.Select(g => g.Key).ToList());
        }
    }
}
