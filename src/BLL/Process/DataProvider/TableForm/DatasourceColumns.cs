using System.Collections.Concurrent;
using System.Collections.Generic;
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

        public void Reset(long id)
        {
            columns.TryRemove(id, out _);
        }
    }
}
