using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BLL.Security;
using EDMs;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// SQL on the tables of data sources in the program's database: a formula names the table
    /// of source n as [id{n}] (e.g. [id5].[city]); sources a formula names together are joined
    /// through their relations.
    /// </summary>
    public static class TableFromPivot
    {
        private static readonly Regex SourceRef = new Regex(@"\[id(\d+)\]", RegexOptions.Compiled);

        /// <summary>
        /// The formula and the ids of the sources it names, in order of first use.
        /// </summary>
        public static Tuple<string, List<int>> GetDatasourceInFormulaInt(string formula)
        {
            var ids = SourceRef.Matches(formula ?? "").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
            return Tuple.Create(formula, ids);
        }

        /// <summary>
        /// The FROM clause over the sources: the table of one, or the tables of several joined
        /// along their relations.
        /// </summary>
        public static string FromClause(List<int> datasources, DashboardAppDataEntities db)
        {
            string table(int id) => db.tbl_DataSources.Find((long)id)?.TableName ?? throw new UserErrorException("منبع داده " + id + " یافت نشد");
            if (datasources.Count == 1)
                return "[" + table(datasources[0]) + "] AS [id" + datasources[0] + "]";
            var path = DatasourceColumnsInterRelation.GetInstance().GetPath(datasources, null, db);
            if (path.Count == 0)
                throw new UserErrorException("بین منابع داده " + string.Join("، ", datasources) + " ارتباطی تعریف نشده است");
            return string.Join(" ", path.Select((m, i) => string.Format("{0} {4} [{1}] as [id{2}] On {3}",
                i == 0 ? "[" + table(m.Left) + "] as [id" + m.Left + "]" : "", table(m.Right), m.Right,
                string.Join(" AND ", m.Conditions.Select(n => n.LeftFormula + " " + n.operand + " " + n.RightFormula)), m.JoinType)));
        }

        /// <summary>
        /// Runs a query on the program's database with the parameters (name, value, and "float"
        /// for a number); the column names and the rows, values as invariant text (null kept).
        /// </summary>
        public static Tuple<List<string>, List<List<string>>> Run(string sql, List<string[]> parameters, int timeout = 600)
        {
            using (var db = new DashboardAppDataEntities())
            using (var connection = new SqlConnection(db.Database.Connection.ConnectionString))
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeout })
            {
                foreach (var p in parameters ?? new List<string[]>())
                {
                    var isFloat = p.Length == 3 && p[2] == "float";
                    var param = new SqlParameter(p[0], isFloat ? SqlDbType.Float : SqlDbType.NVarChar);
                    param.Value = isFloat ? (object)double.Parse(p[1], CultureInfo.InvariantCulture) : (object)p[1] ?? DBNull.Value;
                    command.Parameters.Add(param);
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    var headers = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var rows = new List<List<string>>();
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToList());
                    return Tuple.Create(headers, rows);
                }
            }
        }

        /// <summary>
        /// The smallest and largest value of a formula (Key) over the rows the filters leave.
        /// </summary>
        public static async Task<List<string>> getMinMax(UsersProperty column, List<UsersProperty> filters)
        {
            var sources = GetDatasourceInFormulaInt(column.Key).Item2;
            if (sources.Count == 0)
                throw new UserErrorException("ستون مشخص نشده است");
            var parameters = new List<string[]>();
            var conditions = new List<string>();
            foreach (var f in filters ?? new List<UsersProperty>())
            {
                if (f.Key == null || GetDatasourceInFormulaInt(f.Key).Item2.Except(sources).Any())
                    continue;
                var c = await GetTableResult.GetUserPropertyCondition(f, parameters, key: f.Key);
                if (c.list.Count > 0)
                    conditions.Add(c.where);
            }
            using (var db = new DashboardAppDataEntities())
            {
                var sql = "SELECT MIN(" + column.Key + "), MAX(" + column.Key + ") FROM " + FromClause(sources, db)
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "");
                var row = Run(sql, parameters).Item2.FirstOrDefault() ?? new List<string> { null, null };
                return row;
            }
        }
    }
}
