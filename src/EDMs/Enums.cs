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
        Chart = 2,
        Datasource = 6,
        Form = 8
    }

    public static partial class Output
    {
        public enum Datasource
        {
            NewBackup = 3,
            EditBackup = 4
        }

        public enum _TblActions
        {
            datasource = 6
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

        public enum Setting
        {
            ManageDatasourcesRoleActions = 21
        }
    }
}
