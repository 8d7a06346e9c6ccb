using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BLL.Dashboard;
using BLL.Log;
using BLL.Process.Alert;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// The data sources (tbl_DataSources): finding, deleting and copying them, their schedules,
    /// previews of queries and files, and the rules on the queries users write over them.
    /// </summary>
    public static partial class DataSources
    {
        /// <summary>
        /// Most rows a preview returns.
        /// </summary>
        public const int PreviewRows = 500;

        private static readonly string[] Reserved = { "from", "to", "id", "offset", "limit" };

        /// <summary>
        /// A change of one column of a source's table.
        /// </summary>
        public class SchemaEntry
        {
            public string ColumnName { get; set; }
            public string NewName { get; set; }
            /// <summary>
            /// string, int, long, decimal, double, bool or datetime; null keeps the type.
            /// </summary>
            public string DataType { get; set; }

            public static Type ToType(string name)
            {
                switch ((name ?? "").ToLowerInvariant())
                {
                    case "int": return typeof(int);
                    case "long": case "bigint": return typeof(long);
                    case "decimal": return typeof(decimal);
                    case "double": case "float": return typeof(double);
                    case "bool": case "bit": return typeof(bool);
                    case "datetime": case "date": return typeof(DateTime);
                    case "string": case "nvarchar": return typeof(string);
                    default: throw new UserErrorException("نوع داده «" + name + "» شناخته نیست");
                }
            }
        }

        public class DeleteResult
        {
            public List<int> deleted { get; set; } = new List<int>();
            public List<string> deletedNames { get; set; } = new List<string>();
            public List<string> errors { get; set; } = new List<string>();
        }

        public static tbl_DataSources GetDataSourceById(int id)
        {
            using (var db = new DashboardAppDataEntities())
                return db.tbl_DataSources.Find(id) ?? throw new UserErrorException("منبع داده یافت نشد");
        }

        public static tbl_DataSources DeleteDataSource(int id, string username)
        {
            return DeleteDataSource(id, username, true, null);
        }

        /// <summary>
        /// Removes a source with its table (or view), schedules, fetched intervals, relations and
        /// rights; with saveVersion, its last state is kept in tbl_Versions.
        /// </summary>
        public static tbl_DataSources DeleteDataSource(int id, string username, bool saveVersion, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                if (ds == null)
                    return null;
                JobManager.DropAllDatasourceJobs(ds.Id);
                if (!string.IsNullOrEmpty(ds.TableName))
                {
                    var kind = ds.Type == (int)DataSourceType.Join ? "VIEW" : "TABLE";
                    var exists = db.Database.SqlQuery<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p0", ds.TableName).First() > 0;
                    if (exists && !db.tbl_DataSources.Any(m => m.Id != ds.Id && m.TableName == ds.TableName))
                        db.Database.ExecuteSqlCommand("DROP " + kind + " " + TableStore.Full(ds.TableName));
                }
                if (saveVersion)
                {
                    var user = Users.getUserByUsername(username);
                    db.tbl_Versions.Add(new tbl_Versions
                    {
                        Type = (int)VersionObjectType.Datasource,
                        ObjectId = ds.Id,
                        Action = (int)VersionActionType.Delete,
                        user = user?.Id ?? 0,
                        date = DateTime.Now,
                        Content = JsonConvert.SerializeObject(new { ds.Name, ds.TableName, ds.Type, ds.Detail, ds.MetaInfo, ds.Schema, ds.Schedule, ds.AutoReresh, ds.PackageId })
                    });
                }
                db.tbl_IntervalFetchHistory.RemoveRange(db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id));
                var metaIds = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == id || m.RightDatasourceId == id).Select(m => m.DatasourceInterRelationMetaId).Distinct().ToList();
                foreach (var metaId in metaIds)
                    deleterelation_impl(metaId, db);
                db.tbl_DatasourceInterRelationMeta.RemoveRange(db.tbl_DatasourceInterRelationMeta.Where(m => metaIds.Contains(m.Id)));
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)ObjectType.DataSource && m.ObjectId == id));
                ds.tbl_Charts.Clear();
                db.tbl_DataSources.Remove(ds);
                db.SaveChanges();
                QueryCache.ClearCache(id);
                DatasourceColumns.Instance.Reset(id);
                LogManager.Instance.Log(routeInfo, "Datasources", "DeleteDataSource", "Ok", ds.Name, username);
                return ds;
            }
        }

        /// <summary>
        /// A copy of a source (named "... - copy", owned by the user) with a copy of its rows and
        /// its rights, in the given package (none: the one of the source).
        /// </summary>
        public static tbl_DataSources Clone(int id, string username, int? packageId = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id) ?? throw new UserErrorException("منبع داده یافت نشد");
                var copy = new tbl_DataSources
                {
                    Name = ds.Name + " - copy",
                    Type = ds.Type,
                    ModelType = ds.ModelType,
                    SystemType = ds.SystemType,
                    Status = ds.Status,
                    Detail = ds.Detail,
                    FormDetail = ds.FormDetail,
                    MetaInfo = ds.MetaInfo,
                    Schema = ds.Schema,
                    SchemaExtra = ds.SchemaExtra,
                    Schedule = ds.Schedule,
                    AutoReresh = ds.AutoReresh,
                    UniqueId = CommonUtils.RandomString(32, true, true, false),
                    Owner = Users.getUserByUsername(username)?.Id,
                    PackageId = packageId ?? ds.PackageId,
                    CreateDate = DateTime.Now,
                    LastRefresh = ds.LastRefresh,
                    TableName = string.IsNullOrEmpty(ds.TableName) ? null : Helper.GetRandomTableName()
                };
                if (!string.IsNullOrEmpty(ds.TableName))
                    using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
                    {
                        conn.Open();
                        using (var tran = conn.BeginTransaction())
                        {
                            if (ds.Type == (int)DataSourceType.Join)
                            {
                                var model = JsonConvert.DeserializeObject<JoinDatasourseModel>(ds.Detail);
                                TableStore.Execute(conn, tran, "CREATE VIEW " + TableStore.Full(copy.TableName) + " AS " + (string.IsNullOrEmpty(model.script) ? model.GetScript() : model.script));
                            }
                            else if (TableStore.Exists(conn, tran, ds.TableName))
                            {
                                var data = new DataTable();
                                using (var cmd = new SqlCommand("SELECT * FROM " + TableStore.Full(ds.TableName), conn, tran))
                                using (var reader = cmd.ExecuteReader())
                                    data.Load(reader);
                                TableStore.Create(conn, tran, copy.TableName, data);
                                TableStore.Insert(conn, tran, copy.TableName, data);
                            }
                            tran.Commit();
                        }
                    }
                db.tbl_DataSources.Add(copy);
                db.SaveChanges();
                foreach (var p in db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)ObjectType.DataSource && m.ObjectId == id).ToList())
                    db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = p.RoleId, ObjectType = p.ObjectType, ObjectId = (int)copy.Id, Action = p.Action });
                copy.Sign = Integrity.Instance.CalcSign(copy);
                db.SaveChanges();
                return copy;
            }
        }

        /// <summary>
        /// Schedules the refresh of a source (or of one of its parts): the address is called as
        /// the schedule says (see JobManager); curlPath is the command line tool that calls it
        /// where the system scheduler does the calling. Only a source refreshed on its schedule
        /// (AutoReresh -1, or -2 by parts) has a job; for any other its job is dropped.
        /// </summary>
        public static void SaveSchedule(long id, string schedule, string address, string curlPath, int partitionIndex = -1)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var autoRefresh = db.tbl_DataSources.Where(m => m.Id == id).Select(m => (int?)m.AutoReresh).FirstOrDefault();
                if (autoRefresh != -1 && autoRefresh != -2)
                {
                    JobManager.DropJob(id, partitionIndex);
                    return;
                }
            }
            JobManager.AddJob(id, partitionIndex, schedule, address);
        }

        /// <summary>
        /// Replaces a job of its own (jobGuid, none for a new one) by the schedule calling address
        /// and gives the new job's id; with no schedule the job is only dropped (null). name names
        /// the job in the log; curlPath is the command line tool where the system scheduler calls.
        /// </summary>
        public static string DropAndSaveSchedule_v2(string name, JobManager.ScheduleInfo schedule, string jobGuid, string address, string curlPath)
        {
            JobManager.DropJob(jobGuid);
            return schedule == null ? null : JobManager.AddJob(name, schedule, address);
        }

        /// <summary>
        /// The global variables (tbl_GlobalVariables) a query names as @{name}.
        /// </summary>
        public static List<string> GetGloabalVariablesInQuery(string query)
        {
            var names = NamesIn(query);
            if (names.Count == 0)
                return names;
            using (var db = new DashboardAppDataEntities())
                return db.tbl_GlobalVariables.Where(m => names.Contains(m.Name)).Select(m => m.Name).ToList();
        }

        /// <summary>
        /// The names a query writes as @{name}, but for the reserved words and numbers (paging).
        /// </summary>
        private static List<string> NamesIn(string query)
        {
            if (string.IsNullOrEmpty(query))
                return new List<string>();
            return Regex.Matches(query, @"@\{([^{}]+)\}").Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(n => !Reserved.Contains(n) && !Regex.IsMatch(n, @"^\d+$")).Distinct().ToList();
        }

        /// <summary>
        /// Puts the values of the global variables a query names (their value, else their
        /// default) in place of @{name}, as a list of parameters (@gv0, @gv1 ...) whose values
        /// it adds to parameters.
        /// </summary>
        public static string ReplaceGlobalVariables(string query, Dictionary<string, string> parameters)
        {
            var names = NamesIn(query);
            if (names.Count == 0)
                return query;
            using (var db = new DashboardAppDataEntities())
                foreach (var v in db.tbl_GlobalVariables.Where(m => names.Contains(m.Name)).ToList())
                {
                    var values = JsonConvert.DeserializeObject<List<string>>(string.IsNullOrEmpty(v.Value) ? (v.DefaultValue ?? "[]") : v.Value) ?? new List<string>();
                    query = query.Replace("@{" + v.Name + "}", string.Join(", ", values.Select(x => { var name = "@gv" + parameters.Count; parameters.Add(name, x ?? ""); return name; })));
                }
            return query;
        }

        /// <summary>
        /// Runs a query on a SQL Server database and gives its column names, then its rows (at most
        /// PreviewRows) as text; timeout is the command's in seconds. isMdx is kept for callers
        /// (the query runs as written). With windowsAuth the connection's own account is used.
        /// </summary>
        public static List<List<string>> GetTableResultOfQuery(string connectionString, string query, string sessionUsername,
            bool isMdx = false, int timeout = 100, bool windowsAuth = false, string username = null, string password = null, bool generateRowNumbers = false)
        {
            return Preview(connectionString, query, PreviewRows, timeout, generateRowNumbers);
        }

        /// <summary>
        /// The same, with at most top rows.
        /// </summary>
        public static List<List<string>> GetTableResultOfQuery(string connectionString, string query, string sessionUsername,
            bool isMdx, int top, bool generateRowNumbers)
        {
            return Preview(connectionString, query, top, 100, generateRowNumbers);
        }

        private static List<List<string>> Preview(string connectionString, string query, int rows, int timeout, bool generateRowNumbers)
        {
            var parameters = new Dictionary<string, string>();
            var table = Helper.ReadQuery((int)DataSourceType.SqlServer, connectionString, ReplaceGlobalVariables(query, parameters), 0, rows, timeout, parameters);
            return ToLists(table, generateRowNumbers);
        }

        internal static List<List<string>> ToLists(DataTable table, bool generateRowNumbers = false)
        {
            var result = new List<List<string>>();
            var head = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            if (generateRowNumbers) head.Insert(0, "#");
            result.Add(head);
            int n = 0;
            foreach (DataRow r in table.Rows)
            {
                var row = r.ItemArray.Select(v => v == null || v is DBNull ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                if (generateRowNumbers) row.Insert(0, (++n).ToString());
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// The column names of a query's result on a SQL Server database.
        /// </summary>
        public static List<string> GetColumnListOfQuery(string connectionString, string query, string sessionUsername, bool windowsAuth)
        {
            var parameters = new Dictionary<string, string>();
            return Helper.ReadQuery((int)DataSourceType.SqlServer, connectionString, ReplaceGlobalVariables(query, parameters), 0, 1, parameters: parameters)
                .Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        }

        /// <summary>
        /// Runs an MDX query of an OLAP source and gives its rows as comma-separated lines, the
        /// column names first.
        /// </summary>
        public static string getMdxResult(DataSourceAddMsOlap model, string sessionUsername)
        {
            using (var conn = new AdomdConnection(model.GetConnectionString(0)))
            {
                conn.Open();
                using (var cmd = new AdomdCommand(model.Query, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
                    while (reader.Read())
                        sb.AppendLine(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Checks that an OLAP source's Windows account is given as DOMAIN\user (the account the
        /// analysis server is reached with).
        /// </summary>
        public static void GetImpersonateConnection(string username, string password)
        {
            if (!string.IsNullOrEmpty(username) && !username.Contains("\\") && !username.Contains("@"))
                throw new UserErrorException("نام کاربری ویندوز باید به صورت DOMAIN\\user باشد");
        }

        /// <summary>
        /// The rows of a sheet of an uploaded workbook (.xls or .xlsx), the first row first, at
        /// most count data rows. aceProvider names the provider version of the sheet reader of
        /// the first version; name is the file's original name.
        /// </summary>
        public static List<List<string>> getListOfExcelSheet(string path, string sheetName, int count, string aceProvider, string name = null)
        {
            var table = ExcelFile.ReadSheet(path, sheetName, count);
            return ToLists(table);
        }

        /// <summary>
        /// The rows of a CSV text (comma, semicolon or tab separated, as its first line shows;
        /// quoted fields may hold separators, quotes doubled and line breaks).
        /// </summary>
        public static List<List<string>> GetListOfCsvString(string text)
        {
            var result = new List<List<string>>();
            if (string.IsNullOrEmpty(text))
                return result;
            var firstLine = text.Split('\n')[0];
            var sep = new[] { ',', ';', '\t' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                }
                else if (c == '"' && field.Length == 0) quoted = true;
                else if (c == sep) { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\r') { }
                else if (c == '\n') { row.Add(field.ToString()); field.Clear(); result.Add(row); row = new List<string>(); }
                else field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); result.Add(row); }
            return result;
        }

        /// <summary>
        /// Refuses a query over the program's database unless it is one SELECT that changes
        /// nothing and the user may view every source it names ([id{n}] or the source's table).
        /// </summary>
        public static void HasPermissionToQuery(string script, string username)
        {
            var text = Regex.Replace(script ?? "", @"'([^']|'')*'", "''");
            if (!Regex.IsMatch(text, @"^\s*(\(\s*)*(SELECT|WITH)\b", RegexOptions.IgnoreCase)
                || text.Contains(";")
                || Regex.IsMatch(text, @"\b(INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|EXEC|EXECUTE|TRUNCATE|MERGE|GRANT|REVOKE|INTO)\b", RegexOptions.IgnoreCase))
                throw new SadafException("رد دسترسی", "تنها پرس‌وجوی SELECT روی منابع داده مجاز است");
            using (var db = new DashboardAppDataEntities())
            {
                var ids = Regex.Matches(text, @"\[id(\d+)\]").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                var tables = db.tbl_DataSources.Where(m => m.TableName != null).Select(m => new { m.Id, m.TableName }).ToList();
                ids.AddRange(tables.Where(t => Regex.IsMatch(text, @"\b" + Regex.Escape(t.TableName) + @"\b", RegexOptions.IgnoreCase)).Select(t => (int)t.Id));
                ids = ids.Distinct().ToList();
                var allowed = Permissions.HasPermissionForAction((int)ObjectType.DataSource, ids, (int)Permissions.PermissionType.View, username);
                var refused = ids.Except(allowed).ToList();
                if (refused.Count > 0)
                    throw new SadafException("رد دسترسی", "شما اجازه خواندن منبع داده " + string.Join(", ", refused) + " را ندارید");
            }
        }

        /// <summary>
        /// Removes the relations of one relation definition.
        /// </summary>
        public static void deleterelation_impl(int metaId, DashboardAppDataEntities db)
        {
            db.tbl_DatasourceInterRelation.RemoveRange(db.tbl_DatasourceInterRelation.Where(m => m.DatasourceInterRelationMetaId == metaId));
            db.SaveChanges();
        }

        /// <summary>
        /// Removes relation definitions and their relations.
        /// </summary>
        public static DeleteResult DeleteRelation(List<int> ids, DashboardAppDataEntities db, LogManager.RouteInfo routeInfo)
        {
            var result = new DeleteResult();
            foreach (var id in ids ?? new List<int>())
            {
                var meta = db.tbl_DatasourceInterRelationMeta.Find(id);
                if (meta == null)
                {
                    result.errors.Add(id.ToString());
                    continue;
                }
                deleterelation_impl(id, db);
                db.tbl_DatasourceInterRelationMeta.Remove(meta);
                db.SaveChanges();
                result.deleted.Add(id);
                result.deletedNames.Add(meta.Name);
            }
            DatasourceColumnsInterRelation.GetInstance().CalculateRules(db);
            LogManager.Instance.Log(routeInfo, "DatasourceInterRelation", "Delete", "Ok", string.Join(", ", result.deletedNames));
            return result;
        }

        /// <summary>
        /// Forgets the cached chart results that read the source.
        /// </summary>
        public static Task ClearCache(int id, LogManager.RouteInfo routeInfo)
        {
            QueryCache.ClearCache(id);
            return LogManager.Instance.Log(routeInfo, "Datasources", "ClearCache", "Ok", id.ToString());
        }
    }
}
