using System.Collections.Generic;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// What the program knows of a source's columns beyond their types (tbl_DataSources.SchemaExtra).
    /// </summary>
    public class SchemaExtraModel
    {
        public class ColumnInfo
        {
            public string columnName { get; set; }
            /// <summary>
            /// 0 plain, 1 a date column with its calendar source.
            /// </summary>
            public int systemType { get; set; }
        }

        public List<ColumnInfo> columns { get; set; } = new List<ColumnInfo>();

        public static SchemaExtraModel Get(string text)
        {
            var model = string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<SchemaExtraModel>(text);
            model = model ?? new SchemaExtraModel();
            model.columns = model.columns ?? new List<ColumnInfo>();
            return model;
        }

        public string Encode()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
