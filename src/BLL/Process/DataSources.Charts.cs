/*
 * Checks sources for charts and source lists. Each method opens its own context, reads
 * tbl_DataSources, and answers from the stored detail or the user's permissions.
 */
using System.Collections.Generic;
using System.Linq;
using BLL.Dashboard;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    public static partial class DataSources
    {
        /// <summary>
        /// What a chart answers when its source is disabled (the source's message, and whether
        /// the viewer may edit the chart); null when the source is in use.
        /// </summary>
        public static object CheckDisableDatasource(ChartInfo chartInfo, bool notEditMode, bool permission, LogManager.RouteInfo routeInfo)
        {
            // A chart with no source id, or an id of zero or below, has nothing to check.
            if ((chartInfo?.DataSourceId ?? 0) <= 0)
                return null;
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find((long)chartInfo.DataSourceId.Value);
                if (ds == null)
                    return new { result = false, disable = true, hasPermission = permission, message = "منبع داده نمودار یافت نشد" };
                var detail = DataSource.DataSourceDetailNew.Decode(ds.Detail);
                if (!detail.Disable)
                    return null;
                // The stored disable message is used when set; otherwise a default message names
                // the source.
                return new
                {
                    result = false,
                    disable = true,
                    hasPermission = permission,
                    editMode = !notEditMode,
                    message = string.IsNullOrEmpty(detail.DisableMessage) ? "منبع داده «" + ds.Name + "» غیر فعال است" : detail.DisableMessage
                };
            }
        }

        /// <summary>
        /// The sources the user may view.
        /// </summary>
        public static List<tbl_DataSources> GetList(string username)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Trashed sources are left out before the permission check, which takes the ids as
                // int and returns those the user may View.
                var all = db.tbl_DataSources.Where(m => !m.Trash).ToList();
                var allowed = Permissions.HasPermissionForAction((int)ObjectType.DataSource, all.Select(m => (int)m.Id).ToList(), (int)Permissions.PermissionType.View, username);
                return all.Where(m => allowed.Contains((int)m.Id)).ToList();
            }
        }
    }
}
