using System.Collections.Generic;
using Newtonsoft.Json;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// How a database source (OLAP, SQL Server, MySQL) is reached and read, as kept in
    /// tbl_DataSources.Detail; Password is obfuscated (BLL.Security.Obfuscator).
    /// </summary>
    public class DataSourceDetailNew
    {
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Database { get; set; }
        public int Authentication { get; set; }
        public bool Disable { get; set; }
        public string DisableMessage { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Query { get; set; }
        public int IsolationLevel { get; set; }
        public bool CollationDefault { get; set; }
        public string schedulePartition { get; set; }
        public List<string> GlobalVariableInQuery { get; set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public FetchLoopModel fetchLoop { get; set; }

        public static string Encode(DataSourceDetailNew detail)
        {
            return JsonConvert.SerializeObject(detail);
        }

        /// <summary>
        /// An empty detail for an empty text.
        /// </summary>
        public static DataSourceDetailNew Decode(string detail)
        {
            return string.IsNullOrEmpty(detail) ? new DataSourceDetailNew() : JsonConvert.DeserializeObject<DataSourceDetailNew>(detail);
        }
    }
}
