using BLL.Process.DataSource;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Kinds, functions and actions under the names the older data source pages use, each the
    /// same id as the program's own (DataSourceType, FunctionalPermission, ObjectType,
    /// Permissions.PermissionType).
    /// </summary>
    public static partial class Enums
    {
        /// <summary>
        /// The kinds of data source (tbl_DataSources.Type).
        /// </summary>
        public enum DatasourceType
        {
            MsOlap = DataSourceType.Olap,
            SqlServer = DataSourceType.SqlServer,
            MySql = DataSourceType.MySql,
            Excel = DataSourceType.File,
            WebResource = DataSourceType.WebService,
            JoinTable = DataSourceType.Join
        }

        /// <summary>
        /// tbl_DataSources.AutoReresh of a source refreshed on its schedule (-2: by parts).
        /// </summary>
        public enum DatasourceAutoRefresh
        {
            Schduale = -1,
            Partitioned = -2
        }

        /// <summary>
        /// The kind of a row in the data source pages' lists.
        /// </summary>
        public enum ReportSources
        {
            DataSource = TreeType.Datasource
        }

        public enum ReportType
        {
            Package = TreeType.Package
        }

        /// <summary>
        /// Functions and the item kind of a data source under the names the join editor uses.
        /// </summary>
        public enum eObjectTypes
        {
            JoinDataSource = Dashboard.ObjectType.DataSource,
            CreateBIDataSource = FunctionalPermission.DataSourceAdd,
            EditBIDataSource = FunctionalPermission.DataSourceEdit,
            EditJoinDataSource = FunctionalPermission.DataSourceEdit,
            DeleteJoinDataSource = FunctionalPermission.DataSourceDelete,
            CanGrantPermission = FunctionalPermission.Users_ChangeData
        }

        /// <summary>
        /// Actions on a data source; fetching its rows needs the view right.
        /// </summary>
        public enum ePermissionType
        {
            Fetch = Permissions.PermissionType.View,
            Edit = Permissions.PermissionType.Edit,
            Delete = Permissions.PermissionType.Delete
        }
    }
}
