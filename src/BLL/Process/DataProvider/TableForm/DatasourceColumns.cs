using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BLL.Process.DataSource;
using EDMs;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// The column names of each data source, read from its schema once and kept until the source
    /// changes (Reset).
    /// </summary>
    public class DatasourceColumns
    {
        public static DatasourceColumns Instance { get; } = new DatasourceColumns();

        private readonly ConcurrentDictionary<long, List<string>> columns = new ConcurrentDictionary<long, List<string>>();

        public List<string> Get(long id)
        {
            return columns.GetOrAdd(id, key =>
            {
                using (var db = new DashboardAppDataEntities())
                    return TableStore.Columns(db.tbl_DataSources.Find(key)?.Schema);
            });
        }

        /// <summary>
        /// A source and its columns (its own and its calculated ones).
        /// </summary>
        public class DatasourceInfo
        {
            public tbl_DataSources datasource { get; set; }
            public List<ColumnInfo> columns { get; set; }
        }

        /// <summary>
        /// A column: its name, caption and Tabular data type number.
        /// </summary>
        public class ColumnInfo
        {
            public string name { get; set; }
            public string caption { get; set; }
            public int type { get; set; }
        }

        /// <summary>
        /// Every source that holds rows (has a schema), with its columns.
        /// </summary>
        public List<DatasourceInfo> datasources
        {
            get
            {
                using (var db = new DashboardAppDataEntities())
                    return db.tbl_DataSources.Where(m => m.Schema != null && m.Schema != "").ToList().Select(m => new DatasourceInfo
                    {
                        datasource = m,
                        columns = AnalysisHelper.GetDatasourceDimention((int)m.Id, m, db).Hierarchies
                            .Select(h => new ColumnInfo { name = h.Name, caption = h.Caption, type = h.DataType }).ToList()
                    }).ToList();
            }
        }

        public void Reset(long id)
        {
            columns.TryRemove(id, out _);
        }
    }
}
