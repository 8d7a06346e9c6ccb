using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.DataProvider.OlapForm;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process
{
    /// <summary>
    /// What the chart designer reads of a source. An OLAP source (Type 1 without a query) is a
    /// cube database on an Analysis Services server, read through AdomdClient at olapCs; any
    /// other source is its table in the program's database, one cube of one dimension whose
    /// hierarchies are its columns and calculated columns, its members read with SQL.
    /// </summary>
    public partial class AnalysisHelper
    {
        private readonly long dataSourceId;
        private readonly string username;
        private readonly LogManager.RouteInfo routeInfo;
        private readonly DataSourceAddMsOlap source;
        private readonly string tableName;

        /// <summary>
        /// The connection string of an OLAP source's server; null for other sources.
        /// </summary>
        public string olapCs { get; }

        public AnalysisHelper(long? dataSourceId, string username, LogManager.RouteInfo routeInfo)
        {
            this.dataSourceId = dataSourceId ?? 0;
            this.username = username;
            this.routeInfo = routeInfo;
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(this.dataSourceId);
                if (ds != null)
                {
                    source = new DataSourceAddMsOlap(ds, routeInfo);
                    tableName = ds.TableName;
                }
            }
            if (IsOlapCube())
                olapCs = source.GetConnectionString(0);
        }

        /// <summary>
        /// Whether the source is a cube database (an OLAP source without a query).
        /// </summary>
        public bool IsOlapCube()
        {
            return source?.Type == (int)DataSourceType.Olap && string.IsNullOrEmpty(source.Query);
        }

        /// <summary>
        /// The cubes (name, caption): those of the OLAP server's database, or the source's table.
        /// </summary>
        public List<string[]> CubeList()
        {
            if (!IsOlapCube())
                return source == null ? new List<string[]>() : new List<string[]> { new[] { tableName, source.Name } };
            using (var connection = Connect(olapCs))
            {
                return connection.Cubes.Cast<CubeDef>().Where(m => m.Type == CubeType.Cube).Select(m => new[] { m.Name, m.Caption }).ToList();
            }
        }

        /// <summary>
        /// Whether a level holds numbers: a measure of the cube, or a column (or formula over the
        /// columns) of a number type.
        /// </summary>
        public bool IsNumeric(string cubeName, string uniqueName)
        {
            if (IsOlapCube())
            {
                using (var connection = Connect(olapCs))
                {
                    var cube = connection.Cubes.Find(cubeName);
                    return cube != null && cube.Measures.Cast<Measure>().Any(m => m.UniqueName == uniqueName);
                }
            }
            var sources = TableFromPivot.GetDatasourceInFormulaInt(uniqueName).Item2;
            if (sources.Count == 0)
                return false;
            var column = sources.SelectMany(m => GetDatasourceDimention(m).Hierarchies).FirstOrDefault(m => m.UniqueName == uniqueName);
            if (column != null)
                return column.IsNumeric;
            using (var db = new DashboardAppDataEntities())
            using (var connection = new System.Data.SqlClient.SqlConnection(db.Database.Connection.ConnectionString))
            {
                try
                {
                    connection.Open();
                    var command = new System.Data.SqlClient.SqlCommand("SELECT TOP 1 " + uniqueName + " FROM " + TableFromPivot.FromClause(sources, db), connection);
                    using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                        return DataSource.Helper.InNumber(reader.GetSchemaTable().Rows[0]["DataTypeName"].ToString());
                }
                catch (System.Data.SqlClient.SqlException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// At most count members of a level (a cube's level or hierarchy by its unique name, or a
        /// formula over a source's columns), those containing where (when given), sorted by
        /// orderBy in orderType; for a source, on the rows the conditions (additionalWhere, with
        /// their parameters in expParam) leave, each with how many rows hold it.
        /// </summary>
        public List<DataObjects.Member> GetMember(string cubeName, string expression, int count, string where, string orderBy, string orderType,
            List<string> additionalWhere = null, List<string[]> expParam = null)
        {
            var desc = string.Equals(orderType, "desc", StringComparison.OrdinalIgnoreCase);
            if (IsOlapCube())
            {
                using (var connection = Connect(olapCs))
                {
                    var members = LevelMembers(connection, cubeName, expression, count, where);
                    return (desc ? members.OrderByDescending(m => m.CAPTION) : members.OrderBy(m => m.CAPTION)).ToList();
                }
            }
            orderBy = string.IsNullOrEmpty(orderBy) ? expression : orderBy;
            var sources = TableFromPivot.GetDatasourceInFormulaInt(expression).Item2;
            if (sources.Count == 0)
                sources.Add((int)dataSourceId);
            var conditions = (additionalWhere ?? new List<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            var parameters = (expParam ?? new List<string[]>()).ToList();
            if (!string.IsNullOrEmpty(where))
            {
                parameters.Add(new[] { "@memberQuery", "%" + where + "%" });
                conditions.Add(expression + " LIKE @memberQuery");
            }
            using (var db = new DashboardAppDataEntities())
            {
                var sql = "SELECT TOP (" + count + ") " + expression + " AS [member], COUNT(*) AS [rows] FROM " + TableFromPivot.FromClause(sources, db)
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "")
                    + " GROUP BY " + expression + (orderBy == expression ? "" : ", " + orderBy)
                    + " ORDER BY " + orderBy + (desc ? " DESC" : " ASC");
                return TableFromPivot.Run(sql, parameters).Item2.Select(r =>
                {
                    dynamic nodes = new ExpandoObject();
                    nodes.LEVEL_IS_OFFICIAL = true;
                    return new DataObjects.Member
                    {
                        UNIQUE_NAME = r[0],
                        CAPTION = r[0],
                        OLD_FORMULA = expression,
                        LevelNum = 0,
                        TreeLevel = 0,
                        Count = int.Parse(r[1]),
                        nodeAlign = "right",
                        nodes = nodes
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// A cube's dimensions and measures (kept by CubeCacher; reset reads them again), or
        /// the source's table as one dimension with its calculated measures.
        /// </summary>
        public async Task<DataObjects.CubeInfo> CubeInfo(string cubeName, bool reset)
        {
            if (IsOlapCube())
            {
                if (reset)
                    CubeCacher.Instance.ClearCache(dataSourceId, cubeName);
                using (var connection = Connect(olapCs))
                {
                    return await CubeCacher.Instance.getCube(connection, dataSourceId, cubeName, username, routeInfo);
                }
            }
            if (source == null)
                return new DataObjects.CubeInfo { Name = cubeName, Caption = cubeName };
            var dimension = GetDatasourceDimention((int)dataSourceId);
            return new DataObjects.CubeInfo
            {
                Name = tableName,
                Caption = source.Name,
                Dimensions = new List<DataObjects.Dimension> { dimension },
                Measures = dimension.Hierarchies.Where(m => m.IsMeasure).Select(m => new DataObjects.Measure { Name = m.Name, Caption = m.Caption, UniqueName = m.UniqueName }).ToList()
            };
        }

        /// <summary>
        /// The members of every level of a hierarchy of a cube, level by level.
        /// </summary>
        public List<DataObjects.Member> HierarchyMemberList(string cubeName, string dimensionName, string hierarchyName, AdomdConnection connection)
        {
            var cube = connection.Cubes.Find(cubeName) ?? throw new UserErrorException("مکعب " + cubeName + " یافت نشد");
            var hierarchy = cube.Dimensions.Find(dimensionName)?.Hierarchies.Find(hierarchyName) ?? throw new UserErrorException("سلسله مراتب " + hierarchyName + " یافت نشد");
            return hierarchy.Levels.Cast<Level>().SelectMany(l => l.GetMembers().Cast<Member>().Select(Proccessor.Member)).ToList();
        }

        /// <summary>
        /// At most count members of a level of a cube, by the level's unique name.
        /// </summary>
        public List<DataObjects.Member> UserHierarchyMemberList(string cubeName, string levelUniqueName, AdomdConnection connection, int count = 1000)
        {
            return LevelMembers(connection, cubeName, levelUniqueName, count, null);
        }

        private static List<DataObjects.Member> LevelMembers(AdomdConnection connection, string cubeName, string uniqueName, int count, string contains)
        {
            var cube = connection.Cubes.Find(cubeName) ?? throw new UserErrorException("مکعب " + cubeName + " یافت نشد");
            var levels = cube.Dimensions.Cast<Dimension>().SelectMany(d => d.Hierarchies.Cast<Hierarchy>())
                .SelectMany(h => h.UniqueName == uniqueName ? h.Levels.Cast<Level>().Where(l => l.LevelType != LevelTypeEnum.All).Take(1) : h.Levels.Cast<Level>().Where(l => l.UniqueName == uniqueName))
                .ToList();
            if (levels.Count == 0)
                throw new UserErrorException("سطح " + uniqueName + " یافت نشد");
            return levels[0].GetMembers().Cast<Member>()
                .Where(m => string.IsNullOrEmpty(contains) || (m.Caption ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(count).Select(Proccessor.Member).ToList();
        }

        /// <summary>
        /// An open connection to an OLAP source's server. AdomdClient that can't start on this
        /// platform (TypeInitializationException) is a connection refused like any other.
        /// </summary>
        public static AdomdConnection Connect(string connectionString)
        {
            AdomdConnection connection = null;
            try
            {
                connection = new AdomdConnection(connectionString);
                connection.Open();
                return connection;
            }
            catch (TypeInitializationException e)
            {
                connection?.Dispose();
                throw new UserErrorException("اتصال به منبع داده با مشکل مواجه شد. مشخصات اتصال خود را بررسی کنید (" + (e.InnerException ?? e).Message + ")");
            }
        }

        /// <summary>
        /// A source as one dimension: its columns (from its schema, CalcId 0) and its calculated
        /// columns and measures, each named [id{n}].[name].
        /// </summary>
        public static DataObjects.Dimension GetDatasourceDimention(int id)
        {
            using (var db = new DashboardAppDataEntities())
                return GetDatasourceDimention(id, db.tbl_DataSources.Find((long)id), db);
        }

        /// <summary>
        /// The dimension of source id, its row ds (null when there is none) read on db.
        /// </summary>
        public static DataObjects.Dimension GetDatasourceDimention(int id, tbl_DataSources ds, DashboardAppDataEntities db)
        {
            var dimension = new DataObjects.Dimension { Name = ds?.TableName, Caption = ds?.Name, UniqueName = "[id" + id + "]", DatasourceId = id };
            if (!string.IsNullOrEmpty(ds?.Schema))
            {
                var set = new DataSet();
                set.ReadXml(new StringReader(ds.Schema));
                var table = set.Tables["SchemaTable"];
                if (table != null)
                    dimension.Hierarchies.AddRange(table.AsEnumerable().Where(r => !r.IsNull("ColumnName")).Select(r =>
                    {
                        var name = r["ColumnName"].ToString();
                        var type = table.Columns.Contains("DataTypeName") ? r["DataTypeName"]?.ToString() : null;
                        return new DataObjects.Hierarchy
                        {
                            Name = name,
                            Caption = name,
                            UniqueName = "[id" + id + "].[" + name + "]",
                            Formula = "[id" + id + "].[" + name + "]",
                            DataType = DataSource.Helper.GetDaxType(type),
                            IsNumeric = DataSource.Helper.InNumber(type)
                        };
                    }));
            }
            dimension.Hierarchies.AddRange(db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == id).ToList().Select(DataObjects.Hierarchy.getFromCalculate));
            return dimension;
        }
    }
}
