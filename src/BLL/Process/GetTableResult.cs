/*
 * Computes a chart over relational sources in SQL. SetChartInfo must be called first, because
 * Compute and getResult read chartInfo without checking it; GetChart is the only method that sets
 * it by itself. Compute gathers the chart's sources and then its filters through
 * GetWhereConditionsList. It turns filters on its own sources into WHERE parts with
 * GetUserPropertyCondition and filters on other sources into subqueries with GetFilterInnerJoin.
 * It then builds the SELECT, GROUP BY, HAVING, ORDER BY and paging clauses and lays out the rows.
 * One expParam list collects the query parameters of all these steps, and the parameter names are
 * numbered by the list's length so that they stay unique.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// A chart of a relational source computed in SQL on the source's table in the program's
    /// database: its levels grouped (Hierarchies, after the drill-down steps), its measures
    /// aggregated (SeriesLevel), filtered by its members, the viewer's user and global
    /// variables and the page's filters. Without measures it is a plain table of its levels
    /// (their distinct values when drawn as a chart, isChart).
    /// </summary>
    public class GetTableResult : IData
    {
        /// <summary>
        /// The query of the chart being computed (for cancelling it).
        /// </summary>
        public class RunningChart
        {
            /// <summary>
            /// True when the chart's selectedOption is 1.
            /// </summary>
            public bool isOlap { get; set; }
            public int DataSourceId { get; set; }
            public string sqlConnectionString { get; set; }
            /// <summary>
            /// Compute sets this to the SQL it is about to run, together with the connection string
            /// below.
            /// </summary>
            public string QueryUnique { get; set; }
            public string ProcessID { get; set; } = "0";
        }

        /// <summary>
        /// Matches an aggregate function name followed by "(". For example, "SUM([x])" and "count
        /// (*)" match, but "[count]" and "summary(" do not.
        /// </summary>
        private static readonly Regex Aggregate = new Regex(@"\b(count|sum|avg|min|max|stdev|var)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        protected readonly string username;
        protected readonly TableInfo tableInfo;
        protected readonly bool isChart;
        protected readonly bool isPrepare;
        protected ChartInfo chartInfo;
        protected CancellationToken cancellationToken;
        protected List<UsersProperty> globalFilters = new List<UsersProperty>();
        /// <summary>
        /// The row limit from setTop, where 0 means no limit. A positive rowCount passed to Compute
        /// takes precedence over it.
        /// </summary>
        protected int top;
        protected int forcedModel = -1;

        public ResultRow[] results { get; set; }
        public int chartInPageId { get; set; } = -1;
        public RunningChart Chart { get; protected set; }
        /// <summary>
        /// The filters the last result was computed with.
        /// </summary>
        public List<UsersProperty> FinalWhereList { get; private set; } = new List<UsersProperty>();
        /// <summary>
        /// Limits on the aggregated rows (HAVING), those of the chart's source only.
        /// </summary>
        public List<DecimalFilter> DecimalFilters { get; set; } = new List<DecimalFilter>();

        public GetTableResult(string username, TableInfo tableInfo, ResultRow[] resultRows, bool isChart = false, bool isPrepare = false)
        {
            this.username = username;
            this.tableInfo = tableInfo;
            this.results = resultRows;
            this.isChart = isChart;
            this.isPrepare = isPrepare;
        }

        public void SetChartInfo(ChartInfo chartInfo, CancellationToken cancellationToken, bool isCombo = false)
        {
            if (chartInfo == null)
                throw new UserErrorException("نمودار مشخص نشده است");
            // A chart that gives neither levels nor measures but has an id is completed from the
            // stored chart. Its own Where, DataSourceId and non-empty CubeName take precedence
            // over the stored ones.
            if (chartInfo.Hierarchies == null && chartInfo.SeriesLevel == null && chartInfo.Id > 0)
            {
                var stored = ChartInfo.GetChartInfo(chartInfo.Id);
                chartInfo.Hierarchies = stored.Hierarchies;
                chartInfo.SeriesLevel = stored.SeriesLevel;
                chartInfo.Where = chartInfo.Where ?? stored.Where;
                chartInfo.DataSourceId = chartInfo.DataSourceId ?? stored.DataSourceId;
                if (string.IsNullOrEmpty(chartInfo.CubeName))
                    chartInfo.CubeName = stored.CubeName;
            }
            this.chartInfo = chartInfo;
            this.cancellationToken = cancellationToken;
            // Each call replaces the running-chart record. A chart with no source records 0.
            Chart = new RunningChart { isOlap = chartInfo.selectedOption == 1, DataSourceId = chartInfo.DataSourceId ?? 0 };
        }

        public void SetGlobalFilters(List<UsersProperty> filters)
        {
            // Null is stored as an empty list, so later code can read it without a null check.
            globalFilters = filters ?? new List<UsersProperty>();
        }

        /// <summary>
        /// Computes the chart in SQL whatever its source's model (the only one here).
        /// </summary>
        public void setForcedModel(int model)
        {
            forcedModel = model;
        }

        /// <summary>
        /// The number of rows kept (0: all).
        /// </summary>
        public void setTop(int top)
        {
            this.top = top;
        }

        /// <summary>
        /// A formula over a source ([id{n}].[column], or [id{n}].[k] for the k-th column of the
        /// schema) written over the source's table alone ([column], as the schema names it).
        /// </summary>
        public static string replaceIndexByName(string formula, System.Data.DataTable schema)
        {
            // Schema rows with a null ColumnName are left out, so an index k counts only the named
            // columns.
            var names = schema == null ? new List<string>() : schema.Rows.Cast<System.Data.DataRow>().Where(r => !r.IsNull("ColumnName")).Select(r => r["ColumnName"].ToString()).ToList();
            // Only references of the form [idN].[…] are rewritten, and any other text in the
            // formula is kept as written. A null formula gives "".
            return Regex.Replace(formula ?? "", @"\[id\d+\]\.\[([^\]]*)\]", m =>
            {
                var column = m.Groups[1].Value;
                // A name match wins over an index. With columns Name and Amount, "[id3].[amount]"
                // becomes "[Amount]" and "[id3].[1]" also becomes "[Amount]", while "[id3].[7]"
                // stays "[7]".
                var name = names.FirstOrDefault(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase))
                    ?? (int.TryParse(column, out var k) && k >= 0 && k < names.Count ? names[k] : column);
                // Any "]" inside the name is doubled so that the bracketed SQL name stays intact.
                return "[" + name.Replace("]", "]]") + "]";
            });
        }

        public static bool IsAggregate(string formula)
        {
            return formula != null && Aggregate.IsMatch(formula);
        }

        /// <summary>
        /// The SQL of a measure: its formula when that aggregates, otherwise its aggregation
        /// (SUM when none) of it.
        /// </summary>
        public static string MeasureSql(HierarchyInfo measure)
        {
            // A formula such as "count(*)" is used as it is; "[Amount]" with aggregation "avg"
            // gives "AVG([Amount])".
            if (IsAggregate(measure.formula))
                return measure.formula;
            var agg = (measure.aggregation ?? "SUM").Trim().ToUpperInvariant();
            // An unknown aggregation, such as "median", falls back to SUM.
            if (!new[] { "SUM", "COUNT", "AVG", "MIN", "MAX" }.Contains(agg))
                agg = "SUM";
            return agg + "(" + measure.formula + ")";
        }

        /// <summary>
        /// The sources the chart's formulas name besides its own.
        /// </summary>
        public static List<int> GetRelatedDatasource(ChartInfo chartInfo)
        {
            // With no DataSourceId the comparison is against -1, so no source is excluded.
            return Sources(chartInfo).Where(m => m != (chartInfo.DataSourceId ?? -1)).ToList();
        }

        private static List<int> Sources(ChartInfo chartInfo)
        {
            var ids = new List<int>();
            // The chart's own source is added first, but only when it is positive.
            // GetFilterInnerJoin relies on that position, because it starts its relation path from
            // the first entry.
            if (chartInfo.DataSourceId.HasValue && chartInfo.DataSourceId > 0)
                ids.Add(chartInfo.DataSourceId.Value);
            // Adds every source named in a level or measure formula.
            foreach (var h in (chartInfo.Hierarchies ?? new List<HierarchyInfo>()).Concat(chartInfo.SeriesLevel ?? new List<HierarchyInfo>()))
                ids.AddRange(TableFromPivot.GetDatasourceInFormulaInt(h.formula).Item2);
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// The drill-down steps, oldest first: each names levels (a JSON list or one name) and
        /// the members picked on them.
        /// </summary>
        public static List<KeyValuePair<string, string>> DrillSteps(Stack<KeyValue> drillDown)
        {
            var steps = new List<KeyValuePair<string, string>>();
            // A Stack enumerates from the last push, so reversing it puts the oldest step first.
            // Steps with a null key are skipped.
            foreach (var step in (drillDown ?? new Stack<KeyValue>()).Reverse())
            {
                if (step?.key == null)
                    continue;
                // The key ["A","B"] with the value ["x","y"] gives the steps A=x and B=y. A value
                // that is not a JSON list counts as one value, even when it is null.
                var keys = step.key.TrimStart().StartsWith("[") ? JsonConvert.DeserializeObject<List<string>>(step.key) : new List<string> { step.key };
                var values = step.value != null && step.value.TrimStart().StartsWith("[") ? JsonConvert.DeserializeObject<List<string>>(step.value) : new List<string> { step.value };
                // Keys and values are paired by position, and any extras on the longer side are
                // dropped.
                for (int i = 0; i < keys.Count && i < values.Count; i++)
                    steps.Add(new KeyValuePair<string, string>(keys[i], values[i]));
            }
            return steps;
        }

        /// <summary>
        /// The filters a chart is computed with, each as a formula (Key) and its values: the
        /// members its levels are limited to, the viewer's user variables and global variables
        /// its levels name, the drill-down steps, then the page's filters and the variables
        /// given, except those the chart is exempt from.
        /// </summary>
        public static List<UsersProperty> GetWhereConditionsList(ChartInfo chartInfo, string username, Stack<KeyValue> drillDown,
            List<UsersProperty> globalFilters, List<UsersProperty> userVariable, List<int> datasources)
        {
            // The list comes out in a fixed order: member limits, user variables, global
            // variables, drill steps, then page filters. Page filters that share a formula and
            // kind are merged. For example, ["a"] and ["b","a"] on [Region] become one filter with
            // ["a","b"].
            var list = new List<UsersProperty>();
            // Measures and other aggregate formulas are left out, because they cannot appear in a
            // WHERE clause.
            var levels = chartInfo.GetAllHierarchyInfo().Where(m => !string.IsNullOrEmpty(m.formula) && !IsAggregate(m.formula)).ToList();

            // A numeric level's members are compared as numbers, and any other level's as list
            // values.
            foreach (var h in levels.Where(m => m.Members?.Count > 0))
                list.Add(new UsersProperty { Key = h.formula, Caption = h.Name, Value = h.Members.ToList(), ValuesType = h.IsNumeric ? UsersProperty.ValuesTypeEnum.Number : UsersProperty.ValuesTypeEnum.KeyValueList });

            var user = string.IsNullOrEmpty(username) ? null : Users.getUserByUsername(username);
            var props = user == null ? new List<UsersProperty>() : Users.GetUserProperties(user, true);
            // A variable the viewer lacks yields an empty value list. GetUserPropertyCondition
            // turns that into "1 = 0", so such a level shows no rows.
            foreach (var h in levels.Where(m => m.UserProperties?.Count > 0))
                foreach (var key in h.UserProperties)
                    list.Add(new UsersProperty { Key = h.formula, Caption = key, Value = props.FirstOrDefault(m => m.Key == key)?.Value?.ToList() ?? new List<string>(), ValuesType = UsersProperty.ValuesTypeEnum.KeyValueList });

            // Global variables are fetched only if some level names one.
            var globals = levels.Any(m => m.GlobalViariable?.Count > 0) ? Users.UsersDetail.GetUserGlobalVariables(username) : new List<UsersProperty>();
            foreach (var h in levels.Where(m => m.GlobalViariable?.Count > 0))
                foreach (var id in h.GlobalViariable)
                {
                    var v = globals.FirstOrDefault(m => m.Key == id);
                    // Unlike user variables, a global variable with no values adds no filter at
                    // all.
                    if (v?.Value?.Count > 0)
                        list.Add(new UsersProperty { Key = h.formula, Caption = v.Caption ?? h.Name, Value = v.Value.ToList(), ValuesType = v.ValuesType });
                }

            foreach (var step in DrillSteps(drillDown))
            {
                // A step is matched to a level by name first, then by formula. A step matching
                // neither is ignored.
                var h = levels.FirstOrDefault(m => m.Name == step.Key) ?? levels.FirstOrDefault(m => m.formula == step.Key);
                if (h != null)
                    list.Add(new UsersProperty { Key = h.formula, Caption = h.Name, Value = new List<string> { step.Value }, ValuesType = UsersProperty.ValuesTypeEnum.KeyValueList });
            }

            // Filters of the page on one formula add up: any of their values passes.
            list.AddRange((globalFilters ?? new List<UsersProperty>()).Concat(userVariable ?? new List<UsersProperty>())
                .Where(m => m != null && !string.IsNullOrEmpty(m.Key) && !m.isExceptFilter)
                .GroupBy(m => new { m.Key, m.ValuesType })
                .Select(g => g.Count() == 1 ? g.First() : new UsersProperty
                {
                    Key = g.Key.Key,
                    Caption = g.First().Caption,
                    ValuesType = g.Key.ValuesType,
                    Value = g.SelectMany(m => m.Value ?? new List<string>()).Distinct().ToList()
                }));
            return list;
        }

        /// <summary>
        /// A filter as SQL on its formula (key), by its kind (ValuesType): a list of values (no
        /// values: no row), a range, or a text searched; parameters are added to expParam.
        /// </summary>
        public static Condition GetUserPropertyCondition(UsersProperty property, List<string[]> expParam, string key, string prefix = "")
        {
            // Returns a Condition whose list holds the SQL parts, combined by op. Each value
            // becomes a parameter added both to the shared expParam and to the condition itself.
            var c = new Condition();
            var values = property.Value ?? new List<string>();
            string param(string value, bool number = false)
            {
                // The name is numbered by the shared list's length, so with prefix "" the first
                // value is @fp0 and the next is @fp1. GetFilterInnerJoin passes a prefix such as
                // "f2" to give names like @fpf2….
                var name = "@fp" + prefix + expParam.Count;
                // Numeric values carry "float" as a third element, and all other values are passed
                // as text.
                var p = number ? new[] { name, value, "float" } : new[] { name, value };
                expParam.Add(p);
                c.Parameters.Add(p);
                return name;
            }
            // A value counts as a number only if it parses as a double under the invariant
            // culture.
            bool isNumber(string v) => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);

            switch (property.ValuesType)
            {
                case UsersProperty.ValuesTypeEnum.NumberRange:
                case UsersProperty.ValuesTypeEnum.DateRange:
                case UsersProperty.ValuesTypeEnum.CalendarRange:
                    {
                        // For example, NumberRange ["10","20"] gives "key >= @fp0" and "key <=
                        // @fp1", both as float. An empty bound adds no part, and date values are
                        // never tagged as float.
                        var number = property.ValuesType == UsersProperty.ValuesTypeEnum.NumberRange;
                        var from = values.ElementAtOrDefault(0);
                        var to = values.ElementAtOrDefault(1);
                        if (!string.IsNullOrEmpty(from))
                            c.list.Add(key + " >= " + param(from, number && isNumber(from)));
                        if (!string.IsNullOrEmpty(to))
                            c.list.Add(key + " <= " + param(to, number && isNumber(to)));
                        break;
                    }
                case UsersProperty.ValuesTypeEnum.Formula:
                    {
                        // The first value is the text searched for. The values from index 3 onward
                        // are the formulas searched in; when there are none, the filter's own
                        // formula is searched.
                        var text = values.ElementAtOrDefault(0) ?? "";
                        var formulas = values.Skip(3).Where(m => !string.IsNullOrEmpty(m)).ToList();
                        if (formulas.Count == 0)
                            formulas.Add(key);
                        // With "or", a row passes if any of the formulas contains the text.
                        c.op = "or";
                        var name = param("%" + text + "%");
                        c.list.AddRange(formulas.Select(f => f + " LIKE " + name));
                        break;
                    }
                case UsersProperty.ValuesTypeEnum.Text:
                    c.op = "or";
                    // Each non-empty value is a separate contains-search, combined with OR. If no
                    // value is non-empty, the list stays empty and Compute adds no condition.
                    c.list.AddRange(values.Where(m => !string.IsNullOrEmpty(m)).Select(v => key + " LIKE " + param("%" + v + "%")));
                    break;
                default:
                    {
                        // Numbers are tagged as float only for the Number kind, and only for
                        // values that parse. Other values are still passed, as text.
                        var number = property.ValuesType == UsersProperty.ValuesTypeEnum.Number;
                        var present = values.Where(m => !string.IsNullOrEmpty(m)).ToList();
                        var parts = new List<string>();
                        if (present.Count > 0)
                            parts.Add(key + " IN (" + string.Join(", ", present.Select(v => param(v, number && isNumber(v)))) + ")");
                        // Empty or null values select NULL. For example, ["x", ""] gives "(key IN
                        // (@fp0) OR key IS NULL)".
                        if (values.Count > present.Count)
                            parts.Add(key + " IS NULL");
                        // A filter with no values at all gives "1 = 0", which matches no row.
                        c.list.Add(parts.Count == 0 ? "1 = 0" : parts.Count == 1 ? parts[0] : "(" + string.Join(" OR ", parts) + ")");
                        break;
                    }
            }
            return c;
        }

        /// <summary>
        /// Filters on levels of other sources, as a condition on the chart's source: the rows
        /// whose relation column is among those of the filtered rows of the other sources.
        /// [0] the name given, [1] SQL to run before the query (none), [2] the other sources,
        /// [3] the condition; null when no relation leads to those sources.
        /// </summary>
        public static string[] GetFilterInnerJoin(List<WhereList> filters, List<int> allDs, DashboardAppDataEntities db, string name, List<string[]> expParam)
        {
            // Only the sources that the filters name and that are not among the chart's own
            // sources are kept.
            var inner = filters.SelectMany(m => m.innerDatasources ?? new List<int>()).Distinct().Except(allDs).ToList();
            if (inner.Count == 0 || allDs.Count == 0)
                return null;
            // The path runs from the chart's first source to the filters' other sources.
            var path = DatasourceColumnsInterRelation.GetInstance().GetPath(new[] { allDs[0] }.Concat(inner).ToList(), null, db);
            // Takes the first relation with exactly one side in the chart's sources. Its first
            // condition links the two sides.
            var link = path.FirstOrDefault(m => allDs.Contains(m.Left) != allDs.Contains(m.Right));
            if (link == null)
                return null;
            var cond = link.Conditions.First();
            var leftIsChart = allDs.Contains(link.Left);
            var own = leftIsChart ? cond.LeftFormula : cond.RightFormula;
            var other = leftIsChart ? cond.RightFormula : cond.LeftFormula;
            // The filter parameters go into the same expParam list, with the given name as prefix.
            // All the filters of the group are ANDed inside the subquery.
            var where = filters.Select(m => GetUserPropertyCondition(m.WhereExpression, expParam, m.WhereExpression.Key, name).where).Where(m => m.Length > 0).ToList();
            // For example: "own IN (SELECT other FROM … WHERE …)". A row of the chart's source is
            // kept when its relation column appears among the filtered rows of the other sources.
            var sql = own + " IN (SELECT " + other + " FROM " + TableFromPivot.FromClause(inner, db)
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + ")";
            return new[] { name, "", string.Join(",", inner), sql };
        }

        public virtual async Task<string> getResult(Stack<KeyValue> drillDown, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel = null)
        {
            // A row count given by the data model takes precedence over setTop, and without one it
            // is 0.
            return JsonConvert.SerializeObject(await Compute(drillDown, userVariable, dataModel?.rowCount ?? 0));
        }

        /// <summary>
        /// Runs the chart's query and lays out its result: levels as matrix rows (captions and
        /// values), measures as series (labels and data), or rows of a plain table.
        /// </summary>
        protected virtual async Task<Dictionary<string, object>> Compute(Stack<KeyValue> drillDown, List<UsersProperty> userVariable, int rowCount)
        {
            var output = new Dictionary<string, object>();
            // Levels and measures with an empty formula are ignored.
            var levels = (chartInfo.Hierarchies ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            var measures = (chartInfo.SeriesLevel ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            // A level picked in a drill step is dropped while more than one level remains before
            // that step. Its filter is added through GetWhereConditionsList instead. With levels
            // [Year, Month] and a step on Year, only Month is grouped, limited to the picked year.
            foreach (var step in DrillSteps(drillDown))
                if (levels.Count > 1)
                    levels.RemoveAll(m => m.Name == step.Key || m.formula == step.Key);

            var sources = Sources(chartInfo);
            if (sources.Count == 0)
                throw new UserErrorException("منبع داده نمودار مشخص نشده است");
            var expParam = new List<string[]>();
            // These filters are stored in FinalWhereList and also returned in the output.
            var conditions = GetWhereConditionsList(chartInfo, username, drillDown, globalFilters, userVariable, sources);
            FinalWhereList = conditions;
            var where = new List<string>();
            var others = new List<WhereList>();
            foreach (var f in conditions)
            {
                var fs = TableFromPivot.GetDatasourceInFormulaInt(f.Key).Item2;
                // A filter whose formula names no source adds no condition.
                if (fs.Count == 0)
                    continue;
                // A filter naming any source outside the chart's own is deferred to a subquery.
                // All other filters go straight into WHERE.
                if (fs.Except(sources).Any())
                    others.Add(new WhereList { WhereExpression = f, innerDatasources = fs });
                else
                {
                    var c = await GetUserPropertyCondition(f, expParam, key: f.Key);
                    if (c.list.Count > 0)
                        where.Add(c.where);
                }
            }
            using (var db = new DashboardAppDataEntities())
            {
                // Filters naming the same set of other sources share one subquery, and the groups'
                // subqueries are ANDed.
                foreach (var group in others.GroupBy(m => string.Join(",", m.innerDatasources)))
                {
                    // The name "f" plus the current WHERE count gives each group its own parameter
                    // prefix.
                    var join = GetFilterInnerJoin(group.ToList(), sources, db, "f" + where.Count, expParam);
                    if (join != null)
                        where.Add(join[3]);
                }
                // Only limits with no source, or with the chart's own source, are used. Each is
                // parenthesized and they are ANDed; they apply only when a GROUP BY is written.
                var having = (DecimalFilters ?? new List<DecimalFilter>()).Where(m => string.IsNullOrEmpty(m.datasourceId) || m.datasourceId == (chartInfo.DataSourceId ?? 0).ToString())
                    .Select(m => m.where).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => "(" + m + ")").ToList();

                var limit = rowCount > 0 ? rowCount : top;
                var select = new List<string>();
                // Level columns are aliased d0, d1, … and measure columns m0, m1, …, so level
                // values always come first in each row.
                select.AddRange(levels.Select((h, i) => h.formula + " AS [d" + i + "]"));
                select.AddRange(measures.Select((h, i) => MeasureSql(h) + " AS [m" + i + "]"));
                var order = levels.Select(h =>
                {
                    // An empty or "NONE" sort key sorts by the level's formula, and
                    // "CUSTOM_FORMULA" uses sortFormula. Any other key is used as SQL. "desc" in
                    // any case sorts descending, and everything else sorts ascending.
                    var key = string.IsNullOrEmpty(h.sortKey) || h.sortKey == "NONE" ? h.formula : h.sortKey == "CUSTOM_FORMULA" ? h.sortFormula : h.sortKey;
                    return key + (string.Equals(h.sortOrder, "desc", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC");
                }).ToList();
                // DISTINCT applies only when a chart has no measures, so it lists each combination
                // of level values once.
                var sql = "SELECT " + (measures.Count == 0 && isChart ? "DISTINCT " : "") + (limit > 0 ? "TOP (" + limit + ") " : "") + string.Join(", ", select)
                    + " FROM " + TableFromPivot.FromClause(sources, db)
                    + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "");
                // Grouping is by the remaining levels' formulas. Measures with no levels aggregate
                // over all filtered rows into a single row.
                if (measures.Count > 0 && levels.Count > 0)
                    sql += " GROUP BY " + string.Join(", ", levels.Select(h => h.formula)) + (having.Count > 0 ? " HAVING " + string.Join(" AND ", having) : "");
                if (order.Count > 0 && (measures.Count == 0 || levels.Count > 0))
                    sql += " ORDER BY " + string.Join(", ", order);
                // Paging applies only to a plain table that has a page size, no TOP and an ORDER
                // BY. For example, page index 2 with size 50 gives "OFFSET 100 ROWS FETCH NEXT 50
                // ROWS ONLY"; a negative index counts as 0.
                if (measures.Count == 0 && tableInfo?.pageSize > 0 && limit == 0 && order.Count > 0)
                    sql += " OFFSET " + Math.Max(0, tableInfo.pageIndex) * tableInfo.pageSize + " ROWS FETCH NEXT " + tableInfo.pageSize + " ROWS ONLY";

                // The SQL and connection string are recorded before the query runs.
                Chart.QueryUnique = sql;
                Chart.sqlConnectionString = db.Database.Connection.ConnectionString;
                // Cancellation is checked only here, before the query starts.
                cancellationToken.ThrowIfCancellationRequested();

                output["command"] = sql;
                output["FinalWhereList"] = FinalWhereList;
                output["CurrentDimName"] = levels.Select(m => m.Name).ToList();
                output["errorMessage"] = "";
                List<List<string>> rows;
                try
                {
                    rows = TableFromPivot.Run(sql, expParam).Item2;
                }
                catch (SqlException e)
                {
                    // A database error is returned in the output with result false. Any other
                    // exception propagates.
                    output["result"] = false;
                    output["errorMessage"] = e.Message;
                    return output;
                }
                output["result"] = true;
                output["rowCount"] = rows.Count;
                // nd is the number of leading level columns when there are measures, and 0 for a
                // plain table.
                var nd = measures.Count > 0 ? levels.Count : 0;
                // With levels [Region] and measures [Sales, Count], the row ["a","10","3"] gives
                // matrix captions and values ["a"] and data ["10","3"]. A plain table's matrix
                // holds whole rows.
                output["matrix"] = rows.Select(r => new DimensionInfo { captions = r.Take(measures.Count > 0 ? nd : r.Count).ToList(), values = r.Take(measures.Count > 0 ? nd : r.Count).ToList() }).ToList();
                output["headers"] = levels.Select(m => m.Name).Concat(measures.Select(m => m.Name)).ToList();
                output["ColumnIsNumeric"] = levels.Select(m => m.IsNumeric).Concat(measures.Select(m => true)).ToList();
                if (measures.Count > 0)
                {
                    var data = rows.Select(r => r.Skip(nd).ToList()).ToList();
                    output["isPivot"] = 1;
                    output["series"] = new { labels = measures.Select(m => m.Name).ToList(), data };
                    output["seriesLablesCaptions"] = measures.Select(m => m.Name).ToList();
                    output["data"] = data;
                }
                else
                {
                    // Rows of a plain table are returned unchanged as both nonPivotMatrix and
                    // data.
                    output["isPivot"] = -1;
                    output["nonPivotMatrix"] = rows;
                    output["data"] = rows;
                }
                return output;
            }
        }

        /// <summary>
        /// The stored chart of the id and its result.
        /// </summary>
        public virtual async Task<string> GetChart(int id, string username, LogManager.RouteInfo routeInfo)
        {
            // Throws when the user may not view the object with this id.
            Permissions.HasPermissionForActionWithException(Dashboard.ObjectType.DashboardObject, id, (int)Permissions.PermissionType.View, username, routeInfo);
            // A chart already set by SetChartInfo is kept, and the id then only serves the
            // permission check.
            if (chartInfo == null)
                SetChartInfo(ChartInfo.GetChartInfo(id), CancellationToken.None);
            // Computes with no drill-down, no user variables and no row count, so only the limit
            // from setTop applies.
            var output = await Compute(new Stack<KeyValue>(), null, 0);
            // The chart's stored definition is added next to its result.
            output["chart"] = new
            {
                chartInfo.Id,
                chartInfo.Title,
                chartInfo.Description,
                chartInfo.Type,
                chartInfo.IsCustom,
                chartInfo.Detail,
                chartInfo.DataSourceId,
                chartInfo.Hierarchies,
                chartInfo.SeriesLevel,
                chartInfo.Where
            };
            output["title"] = chartInfo.Title;
            return JsonConvert.SerializeObject(output);
        }
    }
}
