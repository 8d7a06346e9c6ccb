namespace EDMs
{
    public enum action
    {
        View = 1,
        Edit = 2,
        Delete = 4
    }

    public enum DatasourceTypes
    {
        Main = 0
    }

    public enum VersionActionType
    {
        Create = 0,
        Edit = 1,
        Delete = 2
    }

    public enum VersionObjectType
    {
        Chart = 1,
        Datasource = 6,
        Form = 8
    }

    public static partial class Output
    {
        /// <summary>
        /// The functions of adding and editing a data source (BLL.Security.FunctionalPermission).
        /// </summary>
        public enum Datasource
        {
            NewBackup = BLL.Security.FunctionalPermission.DataSourceAdd,
            EditBackup = BLL.Security.FunctionalPermission.DataSourceEdit
        }

        /// <summary>
        /// The item kind of a data source (BLL.Dashboard.ObjectType).
        /// </summary>
        public enum _TblActions
        {
            datasource = BLL.Dashboard.ObjectType.DataSource
        }

        public enum TblRolesAction
        {
            view = 1,
            edit = 2,
            delete = 3
        }

        public enum DataSourceType
        {
            WEB = 5
        }

        /// <summary>
        /// The function of giving roles rights on any data source.
        /// </summary>
        public enum Setting
        {
            ManageDatasourcesRoleActions = BLL.Security.FunctionalPermission.Users_ChangeData
        }
    }
}
