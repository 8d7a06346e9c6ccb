/*
 * Gives the data source pages their own names for BLL.Security.FunctionalPermission values, as int
 * constants. Several names share one value: adding, editing and permission changes each use the
 * same underlying permission under two names.
 */
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// The data-source functions (BLL.Security.FunctionalPermission) under the names the data
    /// source pages use.
    /// </summary>
    public static class FunctionalPermissions
    {
        public const int DataSourceMenu = (int)FunctionalPermission.DataSourceList;
        public const int DataSourceManipulation = (int)FunctionalPermission.DataSourceAdd;
        public const int DataSourceEditCount = (int)FunctionalPermission.DataSourceEdit;
        public const int DataSourceDelete = (int)FunctionalPermission.DataSourceDelete;
        public const int DataSourceChangePermission = (int)FunctionalPermission.Users_ChangeData;
        public const int DatasourceDefinitionAdd = (int)FunctionalPermission.DataSourceAdd;
        public const int DatasourceDefinitionEdit = (int)FunctionalPermission.DataSourceEdit;
        public const int DatasourceDefinitionAccessPermissions = (int)FunctionalPermission.Users_ChangeData;
    }
}
