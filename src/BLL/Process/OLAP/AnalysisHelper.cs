using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EDMs;

namespace BLL.Process.OLAP
{
    public static class AnalysisHelper
    {
        /// <summary>
        /// A column of a source, as charts offer it for grouping ([id{n}].[name]).
        /// </summary>
        public class Dimension
        {
            public string name { get; set; }
            public string formula { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// The columns of a source with their SQL types, read from its schema.
        /// </summary>
        public static List<Dimension> GetDatasourceDimention(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                if (string.IsNullOrEmpty(ds?.Schema))
                    return new List<Dimension>();
                var set = new DataSet();
                set.ReadXml(new StringReader(ds.Schema));
                var table = set.Tables["SchemaTable"];
                if (table == null)
                    return new List<Dimension>();
                return table.AsEnumerable().Where(r => !r.IsNull("ColumnName")).Select(r => new Dimension
                {
                    name = r["ColumnName"].ToString(),
                    formula = "[id" + id + "].[" + r["ColumnName"] + "]",
                    type = table.Columns.Contains("DataTypeName") ? r["DataTypeName"]?.ToString() : null
                }).ToList();
            }
        }
    }
}
