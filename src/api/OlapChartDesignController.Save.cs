using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace Web.api
{
    /// <summary>
    /// Saving charts (the chart designer's SaveChart and the chart import).
    /// </summary>
    public partial class OlapChartDesignController : ApiController
    {
        public const int TYPE_OLAP_CHART = 1;

        /// <summary>
        /// Adds a chart (id -1, needing the chart design function) or changes one (editMode,
        /// needing the edit right on it); gives it the rights asked ("roleId-action": 4 delete,
        /// 2 edit, 1 view, each with those below) and the extra ones, and, when new, every right
        /// to the roles of its maker; puts it on the pages asked (Menus). Returns its id.
        /// </summary>
        public static async Task<int> saveChartImpl(int? DataSourceId, bool editMode = false, int id = -1, int xChartType = TYPE_OLAP_CHART,
            bool isCustom = false, string xTitleFarsi = "", string chartUniquename = "", string cubeName = "", List<HierarchyInfo> hierarchy = null
            , List<string> measures = null, List<string> kpis = null, List<HierarchyInfo> where = null, List<HierarchyInfo> seriesLevel = null
            , List<string> ChartActions = null, List<Roles.ExtraPermission> chartExtraActions = null, List<string> Menus = null,
            string detail = "", string Desc = "", int? PackageId = null, string type = "", ManagementOnly managementOnly = null, BLL.Log.LogManager.RouteInfo routeInfo = null, string username = null, string link = null, string curlPath = null)
        {
            var chartType = (int)BLL.Dashboard.ObjectType.DashboardObject;
            if (editMode)
                Permissions.HasPermissionForActionWithException(chartType, id, Permissions.ActionType.Edit, username, routeInfo);
            else
                Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.ChartDesign, username, routeInfo);
            if (string.IsNullOrWhiteSpace(xTitleFarsi))
                throw new UserErrorException("نام نمودار را وارد کنید");
            var user = Users.getUserByUsername(username);
            var isExportApi = JsonConvert.DeserializeObject<ChartDetail>(string.IsNullOrEmpty(detail) ? "{}" : detail)?.chartProp?.info?.exportApi ?? false;
            var language = Users.UsersDetail.Decode(user?.Detail)?.Language ?? 0;
            Chart saved = editMode
                ? Chart.Update(id, xTitleFarsi, Desc, xChartType, isCustom, JsonConvert.SerializeObject(measures), JsonConvert.SerializeObject(seriesLevel),
                    JsonConvert.SerializeObject(kpis), JsonConvert.SerializeObject(hierarchy), JsonConvert.SerializeObject(where), cubeName, detail, user?.Id, DataSourceId, isExportApi)
                : Chart.Insert(xChartType, isCustom, xTitleFarsi, JsonConvert.SerializeObject(measures), JsonConvert.SerializeObject(seriesLevel),
                    JsonConvert.SerializeObject(kpis), JsonConvert.SerializeObject(hierarchy), JsonConvert.SerializeObject(where), cubeName, detail,
                    DataSourceId ?? -1, Desc, user?.Id, chartUniquename, PackageId, isExportApi);
            id = saved.Id;
            BLL.Language.Messages.SetMessage(language, BLL.Process.Messages.ObjectType.Chart, id, xTitleFarsi);

            using (var db = new DashboardAppDataEntities())
            {
                var rows = new List<security_PermissionsInRoles>();
                foreach (var item in ChartActions ?? new List<string>())
                {
                    var info = item.Split('-');
                    var roleId = int.Parse(info[0]);
                    var action = int.Parse(info[1]);
                    var flags = action >= 4 ? new[] { 1, 2, 4 } : action >= 2 ? new[] { 1, 2 } : new[] { 1 };
                    rows.AddRange(flags.Select(f => new security_PermissionsInRoles { RoleId = roleId, ObjectType = chartType, ObjectId = id, Action = f }));
                }
                foreach (var extra in chartExtraActions ?? new List<Roles.ExtraPermission>())
                    rows.AddRange((extra.permissions ?? new List<int>()).Select(f => new security_PermissionsInRoles { RoleId = extra.id, ObjectType = chartType, ObjectId = id, Action = f }));
                if (!editMode && user != null)
                    foreach (var role in user.security_Roles)
                        rows.AddRange(new[] { 1, 2, 4, 8 }.Select(f => new security_PermissionsInRoles { RoleId = role.Id, ObjectType = chartType, ObjectId = id, Action = f }));
                if (rows.Count > 0 || editMode && ChartActions != null)
                {
                    if (ChartActions != null)
                        db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == chartType && m.ObjectId == id));
                    db.security_PermissionsInRoles.AddRange(rows.GroupBy(m => new { m.RoleId, m.Action }).Select(g => g.First()));
                }

                if (Menus != null)
                {
                    var pages = Menus.Select(int.Parse).ToList();
                    var current = db.tbl_Menu_Chart.Where(m => m.ChartId == id).ToList();
                    db.tbl_Menu_Chart.RemoveRange(current.Where(m => !pages.Contains(m.MenuId)));
                    foreach (var page in pages.Where(p => current.All(m => m.MenuId != p) && db.tbl_Menus.Any(m => m.Id == p)))
                        db.tbl_Menu_Chart.Add(new tbl_Menu_Chart { ChartId = id, MenuId = page });
                }
                await db.SaveChangesAsync();
            }
            await BLL.Log.LogManager.Instance.Log(routeInfo, "Charts", editMode ? "Edit" : "Add", "Ok", xTitleFarsi, null);
            return id;
        }
    }
}
