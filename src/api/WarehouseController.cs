using BLL.Dashboard;

namespace Web.api
{
    /// <summary>
    /// Names of the secured items that the user variables page imports (using static): not a
    /// controller of its own.
    /// </summary>
    public static class WarehouseController
    {
        /// <summary>
        /// The kind of item charts are (security_PermissionsInRoles.ObjectType).
        /// </summary>
        public const int Enum_PUG_Actions_ReadChart = (int)ObjectType.DashboardObject;
    }
}
