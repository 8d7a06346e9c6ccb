/*
 * Refreshes, clears and reshapes the tables that hold each data source's rows in the program's
 * database. RefreshDataTable is the main path. It loads the tbl_DataSources record and either
 * rebuilds a join's view or reads a database or web-service source through Read and ReadQuery. It
 * then writes the rows in one SQL transaction, updates the record's schema, refresh time and sign,
 * and clears the query and column caches. Interval-fetched sources keep an _IntervalId column so
 * that one interval's rows can be replaced alone. Masked passwords are resolved to the stored
 * ones, and GetDaxType maps SQL type names to Tabular type numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using EDMs;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Loads data sources into the program's own database: each source has its own table there
    /// (tbl_DataSources.TableName, a join its own view), refreshed from its origin.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The database schema of the sources' tables.
        /// </summary>
        public static string schema = "dbo";

        /// <summary>
        /// The password shown in place of a stored one.
        /// </summary>
        public const string Mask = "********";

        /// <summary>
        /// Name of the column holding the interval id of an interval-fetched source's rows.
        /// </summary>
        public const string IntervalColumn = "_IntervalId";

        /// <summary>
        /// RefreshDataTable uses this for a source that has no table name yet.
        /// </summary>
        public static string GetRandomTableName()
        {
            return "dsc_" + CommonUtils.RandomString(16, true, false, true);
        }

        /// <summary>
        /// The password to use for a database source: the given one, or the stored one when the
        /// editor sends it back masked or empty.
        /// </summary>
        public static string GetPassword(long id, string password, LogManager.RouteInfo routeInfo)
        {
            // A new source (id 0 or less) or a real password returns the given value. Example: id
            // 12 with ******** returns source 12's stored password; if that source is missing, the
            // given value comes back.
            if (id <= 0 || (!string.IsNullOrEmpty(password) && password != Mask))
                return password;
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                return ds == null ? password : Obfuscator.DeObfuscate(DataSourceDetailNew.Decode(ds.Detail).Password, routeInfo);
            }
        }

        /// <summary>
        /// The same for a web-service source.
        /// </summary>
        public static string GetPasswordWep(string password, long? id, LogManager.RouteInfo routeInfo)
        {
            // Same rule as GetPassword. A null id counts as 0, so id.Value below is read only when
            // id is positive.
            if ((id ?? 0) <= 0 || (!string.IsNullOrEmpty(password) && password != Mask))
                return password;
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id.Value);
                return ds == null ? password : WebResourceDetail.Decode(ds.Detail, routeInfo).password;
            }
        }

        /// <summary>
        /// Empties a source's table and forgets its fetched intervals.
        /// </summary>
        public static async Task ClearDatasource(DashboardAppDataEntities db, long id)
        {
            var ds = db.tbl_DataSources.Find(id);
            // Interval history rows are removed even when the source itself is not found. All
            // changes are saved by the single SaveChanges below.
            db.tbl_IntervalFetchHistory.RemoveRange(db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id));
            // OBJECT_ID with 'U' matches only a user table, so a missing table or a join's view is
            // skipped. Quotes in the name are doubled to fit inside the string literal.
            if (!string.IsNullOrEmpty(ds?.TableName))
                await db.Database.ExecuteSqlCommandAsync("IF OBJECT_ID('" + schema + "." + ds.TableName.Replace("'", "''") + "', 'U') IS NOT NULL DELETE FROM " + TableStore.Full(ds.TableName));
            if (ds != null)
            {
                ds.LastRefresh = null;
                // Sign is recomputed after LastRefresh changes because it is calculated from the
                // record.
                ds.Sign = Integrity.Instance.CalcSign(ds);
            }
            db.SaveChanges();
            QueryCache.ClearCache(id);
        }

        /// <summary>
        /// Renames or retypes columns of a source's table, then keeps its new schema.
        /// </summary>
        public static void changeSchemaV2(int id, List<DataSources.SchemaEntry> model)
        {
            using (var db = new DashboardAppDataEntities())
            using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
            {
                var ds = db.tbl_DataSources.Find(id);
                conn.Open();
                var table = new DataTable();
                using (var cmd = new SqlCommand("SELECT * FROM " + TableStore.Full(ds.TableName), conn))
                using (var reader = cmd.ExecuteReader())
                    table.Load(reader);
                var changed = new DataTable();
                // The copy keeps the column order. A column with a model entry takes its NewName
                // and mapped DataType when given, otherwise its old name and type; a null model
                // copies every column unchanged.
                foreach (DataColumn c in table.Columns)
                {
                    var entry = model?.FirstOrDefault(m => m.ColumnName == c.ColumnName);
                    var type = entry?.DataType != null ? DataSources.SchemaEntry.ToType(entry.DataType) : c.DataType;
                    changed.Columns.Add(string.IsNullOrEmpty(entry?.NewName) ? c.ColumnName : entry.NewName, type);
                }
                foreach (DataRow r in table.Rows)
                {
                    var row = changed.NewRow();
                    // Values are converted with Convert.ChangeType. A value that cannot convert
                    // throws here, before the transaction starts, so the stored table is left as
                    // it was.
                    for (int i = 0; i < table.Columns.Count; i++)
                        row[i] = r.IsNull(i) ? DBNull.Value : Convert.ChangeType(r[i], changed.Columns[i].DataType);
                    changed.Rows.Add(row);
                }
                // Dropping, creating, refilling and reading back the schema share one transaction,
                // so a failure leaves the old table. The record is saved only after the commit.
                using (var tran = conn.BeginTransaction())
                {
                    TableStore.Drop(conn, tran, ds.TableName);
                    TableStore.Create(conn, tran, ds.TableName, changed);
                    TableStore.Insert(conn, tran, ds.TableName, changed);
                    ds.Schema = TableStore.SchemaXml(conn, tran, ds.TableName);
                    tran.Commit();
                }
                ds.Sign = Integrity.Instance.CalcSign(ds);
                db.SaveChanges();
                // The column cache for this source is reset because its column names or types may
                // have changed.
                DatasourceColumns.Instance.Reset(id);
            }
        }

        public static Task RefreshDataTable(long id, IntervalFetchParameter prm, LogManager.RouteInfo route)
        {
            return RefreshDataTable(id, null, true, null, prm, route);
        }

        /// <summary>
        /// Reads a source from its origin into its table (a join: rebuilds its view; a file: its
        /// table is the file's, nothing to read) and keeps its schema and refresh time. With an
        /// interval, the interval's rows replace those of the same interval, the interval's
        /// duration and row count are recorded and its partition of the analytical model is processed.
        /// </summary>
        public static async Task RefreshDataTable(long id, string username, bool forceRefresh, int? partitionIndex = null,
            IntervalFetchParameter prm = null, LogManager.RouteInfo routeInfo = null)
        {
            var timer = Stopwatch.StartNew();
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                if (ds == null)
                    throw new UserErrorException("منبع داده یافت نشد");
                // A file source's table already is its data, so the method returns without
                // touching the record, its refresh time or the log.
                if (ds.Type == (int)DataSourceType.File)
                    return;
                if (ds.Type == (int)DataSourceType.Olap && !ClientLicenseManager.GetInstance(false).CanUseOlap)
                    throw new UserErrorException("جواز استفاده از برنامه استفاده از این منبع داده را محدود کرده است.");
                // The new random name is saved with the record at the end.
                if (string.IsNullOrEmpty(ds.TableName))
                    ds.TableName = GetRandomTableName();

                using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
                {
                    conn.Open();
                    if (ds.Type == (int)DataSourceType.Join)
                    {
                        var model = JsonConvert.DeserializeObject<JoinDatasourseModel>(ds.Detail);
                        var script = string.IsNullOrEmpty(model.script) ? model.GetScript() : model.script;
                        // A null partition index means the first partition, and a larger index is
                        // clamped to the last: with 3 partitions, index 5 uses partitions[2].
                        if (model.partitions != null && model.partitions.Count > 0)
                            script = ApplyPartition(script, model.partitions[Math.Min(partitionIndex ?? 0, model.partitions.Count - 1)]);
                        using (var tran = conn.BeginTransaction())
                        {
                            // The view is dropped and recreated in one transaction, so a failure
                            // leaves the old view. The new schema is read before the commit.
                            if (TableStore.Exists(conn, tran, ds.TableName))
                                TableStore.Execute(conn, tran, "DROP VIEW " + TableStore.Full(ds.TableName));
                            TableStore.Execute(conn, tran, "CREATE VIEW " + TableStore.Full(ds.TableName) + " AS " + script);
                            ds.Schema = TableStore.SchemaXml(conn, tran, ds.TableName);
                            tran.Commit();
                        }
                    }
                    else
                    {
                        var interval = ds.Type == (int)DataSourceType.WebService ? WebResourceDetail.Decode(ds.Detail, routeInfo).intervalFetch : DataSourceDetailNew.Decode(ds.Detail).intervalFetch;
                        // A given prm is used as it is. Otherwise an enabled interval asks
                        // IntervalFetchHelper for a request, and a source without intervals reads
                        // with none.
                        var data = await Read(ds, username, partitionIndex, prm ?? (interval?.enable == true ? IntervalFetchHelper.getRequest(id, interval, routeInfo) : null), routeInfo);
                        if (prm == null && interval?.enable == true)
                        {
                            // An interval-fetched source gets its rows by intervals: a refresh only makes its (empty) table.
                            data = data.Clone();
                            prm = new IntervalFetchParameter();
                        }
                        using (var tran = conn.BeginTransaction())
                        {
                            // With a parameter, every row is tagged with prm.Id in _IntervalId, so
                            // the table can hold several intervals side by side.
                            if (prm != null)
                            {
                                data.Columns.Add(IntervalColumn, typeof(int));
                                foreach (DataRow r in data.Rows)
                                    r[IntervalColumn] = prm.Id;
                                var exists = TableStore.Exists(conn, tran, ds.TableName);
                                // A table made before intervals were enabled lacks _IntervalId, so
                                // it is dropped and recreated.
                                if (exists && !TableStore.HasColumn(conn, tran, ds.TableName, IntervalColumn))
                                {
                                    TableStore.Drop(conn, tran, ds.TableName);
                                    exists = false;
                                }
                                // An existing table loses only the rows of this interval id.
                                // Re-fetching interval 7 replaces interval 7's rows and leaves the
                                // rest.
                                if (!exists)
                                    TableStore.Create(conn, tran, ds.TableName, data);
                                else
                                    using (var del = new SqlCommand("DELETE FROM " + TableStore.Full(ds.TableName) + " WHERE " + TableStore.Quote(IntervalColumn) + " = @id", conn, tran))
                                    {
                                        del.Parameters.AddWithValue("@id", prm.Id);
                                        del.ExecuteNonQuery();
                                    }
                            }
                            else
                            {
                                // Without intervals, the table is dropped and recreated from the
                                // fresh data, so column changes at the origin carry over.
                                TableStore.Drop(conn, tran, ds.TableName);
                                TableStore.Create(conn, tran, ds.TableName, data);
                            }
                            // All writes and the schema read share the transaction. If anything
                            // throws, disposing the uncommitted transaction rolls back and the old
                            // rows stay.
                            TableStore.Insert(conn, tran, ds.TableName, data);
                            ds.Schema = TableStore.SchemaXml(conn, tran, ds.TableName);
                            tran.Commit();
                        }
                        // Only a stored interval (Id above 0) has a history row. Its duration
                        // counts from the start of the method, reading included, and it is saved
                        // by the SaveChanges below.
                        if (prm != null && prm.Id > 0)
                        {
                            var history = db.tbl_IntervalFetchHistory.Find(prm.Id);
                            if (history != null)
                            {
                                history.Duration = (int)timer.ElapsedMilliseconds;
                                history.EffectedRows = data.Rows.Count;
                            }
                        }
                    }
                }
                // Reached for joins and for database or web sources alike. Sign is recomputed
                // after LastRefresh and Schema have changed.
                ds.LastRefresh = DateTime.Now;
                ds.Sign = Integrity.Instance.CalcSign(ds);
                db.SaveChanges();
                QueryCache.ClearCache(id);
                DatasourceColumns.Instance.Reset(id);
                // The analytical model's refresh is requested only for an interval with a stored
                // Id, and only after the record is saved.
                if (prm != null && prm.Id > 0)
                    OLAP.OlapHelper.RequestRefresh(db, new List<tbl_DataSources> { ds }, routeInfo);
                await LogManager.Instance.Log(routeInfo, "Datasources", "RefreshDataTable", "Ok", ds.Name,
                    JsonConvert.SerializeObject(new { id, duration = timer.ElapsedMilliseconds, username }));
            }
        }

        /// <summary>
        /// Puts a part's formulas in place of @{0}, @{1} ... of a query.
        /// </summary>
        internal static string ApplyPartition(string query, PartitionMetaData partition)
        {
            // Placeholders are numbered from 0 by list position, and a placeholder without a
            // formula stays in the query. Example: WHERE region = @{0} with formula 'North' gives
            // WHERE region = 'North'.
            var formulas = partition?.formulas;
            if (formulas != null)
                for (int i = 0; i < formulas.Count; i++)
                    query = query.Replace("@{" + i + "}", formulas[i].formula);
            return query;
        }

        /// <summary>
        /// The rows of a database or web-service source, as its definition reads them.
        /// </summary>
        private static async Task<DataTable> Read(tbl_DataSources ds, string username, int? partitionIndex, IntervalFetchParameter prm, LogManager.RouteInfo routeInfo)
        {
            // A web-service source is read by WebSchemaV2 with the interval parameter and user
            // name; everything below applies to database sources.
            if (ds.Type == (int)DataSourceType.WebService)
            {
                var detail = WebResourceDetail.Decode(ds.Detail, routeInfo);
                return await new WebSchemaV2(new WebResourceModel(detail, ds), prm, username, routeInfo).GetDataTable();
            }
            var model = new DataSourceAddMsOlap(ds, routeInfo);
            // A disabled source throws with its own message, or with a default one when its
            // message is empty.
            if (model.Disable)
                throw new UserErrorException(string.IsNullOrEmpty(model.DisableMessage) ? "این منبع داده غیرفعال است" : model.DisableMessage);
            var parameters = new Dictionary<string, string>();
            // The same parameters dictionary passed to ReplaceGlobalVariables is later bound as
            // command parameters on every query.
            var query = DataSources.ReplaceGlobalVariables(model.Query, parameters);
            // The query is rewritten in order: global variables, then the schedule partition
            // (index clamped as for joins), then the interval patterns.
            if (!string.IsNullOrEmpty(model.schedulePartition))
            {
                var parts = JsonConvert.DeserializeObject<List<PartitionMetaData>>(model.schedulePartition);
                if (parts != null && parts.Count > 0)
                    query = ApplyPartition(query, parts[Math.Min(partitionIndex ?? 0, parts.Count - 1)]);
            }
            if (prm != null)
                query = prm.replacePatterns(query);
            var connectionString = model.GetConnectionString(0);
            if (model.fetchLoop?.enable != true)
                return ReadQuery(ds.Type, connectionString, query, model.IsolationLevel, 0, parameters: parameters);
            DataTable all = null;
            // Pages run from 0 up to maxPages - 1 and stop early on a short page. Example: limit
            // 1000 and pages of 1000, 1000 and 400 rows stop after the third, with 2400 rows
            // merged.
            for (int page = 0; page < model.fetchLoop.maxPages; page++)
            {
                var q = model.fetchLoop.replacePatterns(query, page);
                var part = ReadQuery(ds.Type, connectionString, q, model.IsolationLevel, 0, parameters: parameters);
                if (all == null) all = part; else all.Merge(part);
                if (part.Rows.Count < model.fetchLoop.limit)
                    break;
            }
            return all;
        }

        /// <summary>
        /// Runs a query on a SQL Server or MySQL source, with the given parameters; at most
        /// maxRows rows when above 0.
        /// </summary>
        internal static DataTable ReadQuery(int type, string connectionString, string query, int isolationLevel, int maxRows, int timeout = 3600, Dictionary<string, string> parameters = null)
        {
            // Only a MySql type opens a MySQL connection; every other type uses SqlClient.
            DbConnection conn = type == (int)DataSourceType.MySql ? (DbConnection)new MySqlConnection(connectionString) : new SqlConnection(connectionString);
            using (conn)
            {
                conn.Open();
                // IsolationLevel 1 reads uncommitted and any other value reads committed. The
                // transaction is committed after the reader has closed.
                using (var tran = conn.BeginTransaction(isolationLevel == 1 ? IsolationLevel.ReadUncommitted : IsolationLevel.ReadCommitted))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tran;
                    cmd.CommandText = query;
                    cmd.CommandTimeout = timeout;
                    // Each dictionary entry becomes a command parameter, with the key as its name
                    // and the string as its value. A null dictionary adds none.
                    foreach (var p in parameters ?? new Dictionary<string, string>())
                    {
                        var prm = cmd.CreateParameter();
                        prm.ParameterName = p.Key;
                        prm.Value = p.Value;
                        cmd.Parameters.Add(prm);
                    }
                    var table = new DataTable();
                    using (var reader = cmd.ExecuteReader())
                    {
                        // With no limit, the table is loaded in one call. With a limit, the
                        // columns are built by hand and at most maxRows rows are read.
                        if (maxRows <= 0)
                            table.Load(reader);
                        else
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var name = reader.GetName(i);
                                // A blank name becomes Column plus the 1-based position, and a
                                // clash appends _ and that position until the name is unique. Two
                                // columns named Name give Name and Name_2.
                                if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
                                while (table.Columns.Contains(name)) name += "_" + (i + 1);
                                table.Columns.Add(name, reader.GetFieldType(i));
                            }
                            while (table.Rows.Count < maxRows && reader.Read())
                            {
                                var values = new object[reader.FieldCount];
                                reader.GetValues(values);
                                table.Rows.Add(values);
                            }
                        }
                    }
                    tran.Commit();
                    return table;
                }
            }
        }

        /// <summary>
        /// Whether a SQL type name (a schema's DataTypeName) is a number type.
        /// </summary>
        public static bool InNumber(string typeName)
        {
            // The decision is left to IsNumericType, applied to the Tabular type number from
            // GetDaxType.
            return AnalysisHelper.Proccessor.IsNumericType(GetDaxType(typeName));
        }

        /// <summary>
        /// The Tabular data type number of a SQL type name: 6 whole number, 8 real, 10 decimal,
        /// 9 date, 11 true/false, 2 text.
        /// </summary>
        public static int GetDaxType(string typeName)
        {
            // Only the text before a parenthesis counts, trimmed and lower-cased. Decimal(18, 2)
            // gives decimal and so 10, nvarchar(50) gives 2, and a null or unknown name gives 2.
            switch ((typeName ?? "").Split('(')[0].Trim().ToLowerInvariant())
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    return 6;
                case "float": case "real":
                    return 8;
                case "decimal": case "numeric": case "money": case "smallmoney":
                    return 10;
                case "date": case "datetime": case "datetime2": case "smalldatetime": case "datetimeoffset":
                    return 9;
                case "bit":
                    return 11;
                default:
                    return 2;
            }
        }
    }
}
