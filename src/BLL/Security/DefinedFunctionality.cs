using BLL.Dashboard;

namespace BLL.Security
{
    /// <summary>
    /// The data-source functions under the names the join editor uses.
    /// </summary>
    public enum DefinedFunctionality
    {
        GetDatasourceList = FunctionalPermission.DataSourceList,
        AddDatasource = FunctionalPermission.DataSourceAdd,
        EditDatasource = FunctionalPermission.DataSourceEdit,
        DeleteDatasource = FunctionalPermission.DataSourceDelete,
        EditAllDatasources = FunctionalPermission.Users_ChangeData
    }

    /// <summary>
    /// The kinds of item under the names the join editor uses.
    /// </summary>
    public enum DefinedResource
    {
        DataSource = ObjectType.DataSource
    }

    /// <summary>
    /// Actions under the names the join editor uses.
    /// </summary>
    public enum DefinedActions
    {
        View = Permissions.PermissionType.View,
        Edit = Permissions.PermissionType.Edit,
        Delete = Permissions.PermissionType.Delete
    }

    /// <summary>
    /// The kinds of item and actions under the names the data source list uses.
    /// </summary>
    public enum PermissionSubSection
    {
        Datasources = ObjectType.DataSource
    }

    public enum PermissionActions
    {
        See = Permissions.PermissionType.View,
        ChangeSource = Permissions.PermissionType.Edit,
        Remove = Permissions.PermissionType.Delete
    }

    /// <summary>
    /// Names the relations page uses.
    /// </summary>
    public enum PermissionItems
    {
        Content_DataSource = ObjectType.DataSource,
        Content_DataSourceRelation = FunctionalPermission.DataSourceRelation
    }

    public enum PermissionValueItems
    {
        View = Permissions.PermissionType.View,
        Edit = Permissions.PermissionType.Edit
    }

    /// <summary>
    /// Names the web-service source editor uses.
    /// </summary>
    public enum ActionTypes
    {
        WebSeviceItem = ObjectType.DataSource
    }

    public enum ActionElementTypes
    {
        EditElement = Permissions.PermissionType.Edit
    }
}
