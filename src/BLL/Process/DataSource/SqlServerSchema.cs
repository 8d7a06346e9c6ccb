using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Indexes of the sources' tables in the program's database.
    /// </summary>
    public static class SqlServerSchema
    {
        /// <summary>
        /// Makes the source's table indexed as its definition asks: a clustered columnstore index
        /// when ColumnStoreIndex is set, otherwise an index on each of the given columns (by
        /// default those its relations join on). Views (joins) get none.
        /// </summary>
        public static void CreateIndex(int id, List<string> columns, string indexName, bool? columnStore, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                if (ds == null || string.IsNullOrEmpty(ds.TableName) || ds.Type == (int)DataSourceType.Join)
                    return;
                var useColumnStore = columnStore ?? ((ds.Type == (int)DataSourceType.WebService
                    ? WebResourceDetail.Decode(ds.Detail, routeInfo).ColumnStoreIndex
                    : DataSourceDetailNew.Decode(ds.Detail).ColumnStoreIndex));
                if (columns == null)
                {
                    var prefix = "[id" + id + "].[";
                    columns = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == id || m.RightDatasourceId == id).ToList()
                        .SelectMany(m => new[] { m.LeftColumnName, m.RightColumnName })
                        .Where(m => m != null && m.StartsWith(prefix) && m.EndsWith("]"))
                        .Select(m => m.Substring(prefix.Length, m.Length - prefix.Length - 1)).Distinct().ToList();
                }
                var name = indexName ?? "ix_" + ds.TableName;
                using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
                {
                    conn.Open();
                    if (useColumnStore)
                        TableStore.Execute(conn, null, "CREATE CLUSTERED COLUMNSTORE INDEX " + TableStore.Quote(name + "_cs") + " ON " + TableStore.Full(ds.TableName));
                    else
                        foreach (var column in columns)
                            TableStore.Execute(conn, null, "CREATE INDEX " + TableStore.Quote(name + "_" + column) + " ON " + TableStore.Full(ds.TableName) + " (" + TableStore.Quote(column) + ")");
                }
                LogManager.Instance.Log(routeInfo, "Datasources", "CreateIndex", "Ok", ds.Name, name);
            }
        }
    }
}
