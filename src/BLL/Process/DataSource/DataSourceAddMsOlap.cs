using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using BLL.Log;
using BLL.Security;
using EDMs;
using MySql.Data.MySqlClient;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// The editor's model of a database source: OLAP (Type 1), SQL Server (2) or MySQL (3).
    /// </summary>
    public class DataSourceAddMsOlap
    {
        /// <summary>
        /// Authentication: a user name and password of the database server.
        /// </summary>
        public const int Authentication_SQLSERVER = 0;
        /// <summary>
        /// Authentication: the Windows account (integrated security).
        /// </summary>
        public const int Authentication_WINDOWS = 1;

        /// <summary>
        /// The models an analysis server holds.
        /// </summary>
        public enum SsasType
        {
            MultiDimensional = 1,
            Tabular = 2
        }

        public long Id { get; set; }
        [Required]
        public string Name { get; set; }
        public int Type { get; set; }
        public int ModelType { get; set; }
        [Required]
        public string Host { get; set; }
        [Required]
        public int? Port { get; set; }
        [Required]
        public string Database { get; set; }
        public int Authentication { get; set; }
        [Required]
        public string Username { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string Query { get; set; }
        public string AutoRefresh { get; set; } = "0";
        public string Schedule { get; set; }
        public bool Disable { get; set; }
        public string DisableMessage { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public int IsolationLevel { get; set; }
        public bool CollationDefault { get; set; }
        public string schedulePartition { get; set; }
        public List<string> GlobalVariableInQuery { get; set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public FetchLoopModel fetchLoop { get; set; }
        public DatasourceMetainfo metainfo { get; set; }
        public List<string> RolesActions { get; set; }
        public bool saveData { get; set; }

        public DataSourceAddMsOlap()
        {
        }

        public DataSourceAddMsOlap(int id, LogManager.RouteInfo routeInfo)
            : this(new DashboardAppDataEntities().tbl_DataSources.Find(id), routeInfo)
        {
        }

        /// <summary>
        /// The model of a stored source, with its password in clear.
        /// </summary>
        public DataSourceAddMsOlap(tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            var detail = DataSourceDetailNew.Decode(ds.Detail);
            Id = ds.Id;
            Name = ds.Name;
            Type = ds.Type;
            ModelType = ds.ModelType;
            AutoRefresh = ds.AutoReresh.ToString();
            Schedule = ds.Schedule;
            metainfo = DatasourceMetainfo.Decoder(ds.MetaInfo);
            Host = detail.Host;
            Port = detail.Port;
            Database = detail.Database;
            Authentication = detail.Authentication;
            Username = detail.Username;
            Password = Obfuscator.DeObfuscate(detail.Password, routeInfo);
            Query = detail.Query;
            Disable = detail.Disable;
            DisableMessage = detail.DisableMessage;
            ColumnStoreIndex = detail.ColumnStoreIndex;
            IsolationLevel = detail.IsolationLevel;
            CollationDefault = detail.CollationDefault;
            schedulePartition = detail.schedulePartition;
            GlobalVariableInQuery = detail.GlobalVariableInQuery;
            intervalFetch = detail.intervalFetch;
            fetchLoop = detail.fetchLoop;
        }

        /// <summary>
        /// The same, for OLAP with the user's language (locale) when one is set.
        /// </summary>
        public string GetConnectionString(int? locale)
        {
            return GetConnectionString(locale ?? 0);
        }

        /// <summary>
        /// The connection string of the source: with DataSourceConnectionType.sql a SQL Server
        /// one whatever the Type; otherwise by Type (for OLAP the number is the locale). A source
        /// that uses the program's own database (metainfo.useDefaultDb) gets its connection string.
        /// </summary>
        public string GetConnectionString(int connectionType = 0)
        {
            if (metainfo?.useDefaultDb == true)
                return new DashboardAppDataEntities().Database.Connection.ConnectionString;
            if (connectionType == (int)DataSourceConnectionType.sql || (Type == (int)DataSourceType.SqlServer && connectionType != (int)DataSourceConnectionType.mysql))
            {
                var b = new SqlConnectionStringBuilder
                {
                    DataSource = Port.HasValue ? Host + "," + Port : Host,
                    InitialCatalog = Database ?? "",
                    Encrypt = false
                };
                if (Authentication == Authentication_WINDOWS)
                    b.IntegratedSecurity = true;
                else
                {
                    b.UserID = Username ?? "";
                    b.Password = Password ?? "";
                }
                return b.ConnectionString;
            }
            if (connectionType == (int)DataSourceConnectionType.mysql || Type == (int)DataSourceType.MySql)
            {
                var b = new MySqlConnectionStringBuilder
                {
                    Server = Host ?? "",
                    Database = Database ?? "",
                    UserID = Username ?? "",
                    Password = Password ?? "",
                    CharacterSet = "utf8mb4",
                    SslMode = MySqlSslMode.None
                };
                if (Port.HasValue)
                    b.Port = (uint)Port.Value;
                return b.ConnectionString;
            }
            var olap = "Data Source=" + Host + ";Catalog=" + Database + ";";
            if (connectionType > 0)
                olap += "LocaleIdentifier=" + connectionType + ";";
            if (Authentication != Authentication_WINDOWS && !string.IsNullOrEmpty(Username))
                olap += "User ID=" + Username + ";Password=" + Password + ";";
            return olap;
        }
    }
}
