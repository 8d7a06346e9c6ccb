using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EDMs;

namespace BLL.Process.OLAP
{
    /// <summary>
    /// Calculated columns of sources (tbl_OlapCalculatedColumn).
    /// </summary>
    public static class CalculateColumnHelper
    {
        /// <summary>
        /// The language of a calculated column's formula (FormulaType).
        /// </summary>
        public enum FormulaType
        {
            Datasource = 0,
            ColOrMes = 1,
            DAX = 0,
            MDX = 1
        }

        /// <summary>
        /// Puts the SQL formula of each calculated column of the given sources in place of its
        /// name ([id{n}].[name]) in a formula.
        /// </summary>
        public static string replaceSqlFormula(string formula, DashboardAppDataEntities db, List<int> datasourceIds)
        {
            var columns = db.tbl_OlapCalculatedColumn.Where(m => datasourceIds.Contains(m.DatasourceId) && m.FormulaType == (int)FormulaType.Datasource).ToList();
            foreach (var c in columns)
                formula = Regex.Replace(formula ?? "", Regex.Escape("[id" + c.DatasourceId + "].[" + c.Name + "]"), "(" + c.Formula + ")");
            return formula;
        }
    }
}
