/*
 * Serves dashboard pages over Web API. Get checks permissions, existence, active state and
 * signature for one menu, records the visit, and then builds a single response. That response
 * holds the charts the user may view, default values for the dynamic filter charts, the linked
 * forms, the page layout and the user's language. A chart's data sources come from its own first
 * data source through DatasourceColumnsInterRelation, or, when it has none, from
 * getComboTypeInnerDatasource walking combo-kpi charts. getSingleChartInfo returns the same
 * per-chart shape for one chart, and addChartToPage reuses it after linking a chart to a page.
 * Publish checks the license and edit permission before passing the model to
 * DashboardPublishHelper.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Diagnostics;
using System.Web.Http.Filters;
using BLL.Process;
using System.Web.Script.Serialization;
using EDMs;
using Newtonsoft.Json;
using System.Globalization;
using BLL.Process.DataProvider.TableForm;
using static BLL.Process.HierarchyInfo;
using static BLL.Process.Menu.PageInfo;
using BLL.Process.CRMHelper;
using TableFrom = BLL.Process.DataProvider.TableForm;
using System.Data.Entity.Validation;
using BLL.Process.ETLHelper;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Security;
using Security = BLL.Security;
using static Web.WebApiConfig;

namespace Web.api
{
    /// <summary>
    /// Each action identifies the caller by User.Identity.Name. The return values of the calls
    /// ending in WithException are never checked, so the code relies on them to stop the request
    /// when permission is missing.
    /// </summary>
    public class DashboardsController : ApiController
    {

        /// <summary>
        /// Later steps reuse earlier results: user, menuChart, authIds, lang and detail are all
        /// read again further down. Reordering the steps therefore needs care.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> Get(int Id)
        {

            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);

            Stopwatch sw = Stopwatch.StartNew();

            // The menu is loaded before the permission calls, but a null menu is rejected only
            // after both permission calls have run.
            tbl_Menus menu = Menu.GetMenu(Id);

            Permissions.HasPermissionForActionWithException(Permissions.ObjectType.Menu, Id, (int)Permissions.ActionType.View, User.Identity.Name, routeInfo);

            // canEdit is only a flag and never stops the request. It is returned to the client as
            // edit.
            bool canEdit = Permissions.HasPermissionForAction(Permissions.ObjectType.Menu, Id, (int)Permissions.ActionType.Edit, User.Identity.Name, null);

            if (menu == null)
            {
                string message = "داشبورد مورد نظر در سیستم وجود ندارد";
                throw new SadafException("خطا!", message);
            }

            if (menu.Active == false)
            {
                string message = "داشبورد مورد نظر غیر فعال است";
                throw new SadafException("خطا!", message);
            }

            // A failed signature check stops the load only when the general setting's
            // integrityFailActions contains 0. A null list, or a list without 0, lets the
            // dashboard load anyway.
            if (!Security.Integrity.Instance.CheckSign(menu, routeInfo))
                if (GeneralSetting.GetInstance(false).integrityFailActions?.Contains(0) ?? false)
                    throw new UserErrorException("داشبورد مورد نظر به صورت غیر مجاز تغییر کرده است");

            if (menu.Active == false && menu.ShowWhenInactive && !canEdit)
            {
                string message = "در حال بروزرسانی گزارش‌ها";
                throw new SadafException("خطا!", message)
                {
                    type = 3
                };
            }

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Before the new visit is stored, this user's visits to this menu that are older
                // than 30 days are removed. A visit from 31 days ago is deleted; one from 29 days
                // ago is kept. All values are passed as SqlParameter objects.
                string deleteQuery = $"delete from dbo.tbl_mostRecentMenus where menuId = @m and UserId = @u and [date] < @d";
                // user must exist, because its Id is used for the delete, the insert, the publish
                // lookup and the favorite lookup below.
                var user = Security.Users.getUserByUsername(User.Identity.Name);
                db.Database.ExecuteSqlCommand(deleteQuery, new SqlParameter("m", menu.Id), new SqlParameter("u", user.Id), new SqlParameter("d", DateTime.Now.AddDays(-30)));
                var visit = new EDMs.tbl_MostRecentMenus();
                visit.MenuId = menu.Id;
                visit.userId = user.Id;
                visit.date = DateTime.Now;
                db.tbl_MostRecentMenus.Add(visit);
                // The visit is committed before any chart is read, so it stays recorded even if a
                // later step throws.
                db.SaveChanges();

                // The menu-chart links are joined to their charts, and trashed charts are dropped.
                // pageId is the link row's Id, so a chart placed twice on the page appears twice
                // with different pageId values. datasoutceId is the chart's first data source, or
                // null when it has none.
                var menuChart = db.tbl_Menu_Chart.Join(db.tbl_Charts, n => n.ChartId, m => m.Id, (n, m) => new { n, m })
                    .Where(m1 => m1.n.MenuId == Id && !m1.m.Trash).Select(a => new
                    {
                        id = a.n.tbl_Charts.Id,
                        type = a.n.tbl_Charts.Type,
                        Hierarchies = a.n.tbl_Charts.Hierarchies,
                        SeriesLevel = a.n.tbl_Charts.SeriesLevel,
                        isCustom = a.n.tbl_Charts.IsCustom,
                        pageId = a.n.Id,
                        detail = a.n.tbl_Charts.Detail,
                        title = a.m.Name,
                        datasoutceId = a.m.tbl_DataSources.FirstOrDefault() != null ? (long?)a.m.tbl_DataSources.FirstOrDefault().Id : null,
                        lastRefresh = new { Y = 1, M = 1, D = 1, h = 1, m = 1, s = 1, Diff = 1D },
                        desc = a.n.tbl_Charts.Description,
                    }).ToList();
                // Permissions for all chart ids are fetched in one call. A chart stays only if an
                // entry with its Id has ViewPermission set. The same entries are later returned as
                // each chart's canEdit.
                var authIds = Permissions.getObjectPemissions(Permissions.ObjectType.Chart, menuChart.Select(m => m.id).ToList(), User.Identity.Name);
                menuChart = menuChart.Where(m => authIds.Any(a => a.Id == m.id && a.ViewPermission)).ToList();

                var serializers = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A null Detail is parsed as an empty object, and layout then defaults to an empty
                // list, so the client always receives a list.
                Menu.PageInfo pageInfo = serializers.Deserialize<Menu.PageInfo>(menu.Detail ?? "{}");
                pageInfo.layout = pageInfo.layout ?? new List<PageLayout>();

                int pageId = menu.Id;
                // The user's global variables are reset before the filter defaults below are
                // worked out.
                Security.Users.ResetGlobalVariables(User.Identity.Name);

                // Holds at most one entry per pair of data source and dimension name, filled by
                // the loop over filter charts below.
                List<UserControlFilter> userControlFilters = new List<UserControlFilter>();
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();

                // فیلترهای دینامیک
                var userControlCharts = menuChart.Where(m => m.type == 7 && !m.isCustom || (m.type == 9 && !m.isCustom)).ToList();
                // Each filter is worked out in turn and awaited here, so every filter is in the
                // list before the response is built.
                foreach (var m in userControlCharts)
                {
                    // Any failure inside one filter chart is caught, logged with the chart id and
                    // title, and only that chart is skipped. Examples are malformed JSON, a
                    // missing key, a non-numeric datasourceId or an empty hierarchy list. The
                    // remaining charts are still processed.
                    try
                    {
                        // chartDetail is a dynamic dictionary. chartProp.info is serialized again
                        // and read back as a typed UserControlProperties.
                        dynamic chartDetail = js.DeserializeObject(m.detail);
                        UserControlProperties props = js.Deserialize<UserControlProperties>(js.Serialize(chartDetail["chartProp"]["info"]));
                        var dimensionName = chartDetail["dimensions"][0]["Name"];
                        var datasourceId = int.Parse(chartDetail["datasourceId"].ToString());
                        var hs = JsonConvert.DeserializeObject<List<HierarchyInfo>>(m.Hierarchies);
                        // Only filters whose variableId is -1 produce entries here; a filter with
                        // any other variableId adds nothing.
                        if (props.variableId == -1)
                        {
                            // Setting the type assumes variableDefault is present. A null value
                            // throws, which the catch turns into a skipped chart.
                            if (props.useLocalVariable == true)
                            {
                                props.variableDefault.type = (int)Parameter.Types.Local;
                            }
                            // A missing variableDefaultType is inferred: a variableDefaultFunction
                            // of "NONE" gives "NONE", and any other function gives "function".
                            // With "NONE" the existing variableDefault is kept as it is.
                            if (props.variableDefaultType == null || String.IsNullOrEmpty(props.variableDefaultType))
                            {
                                if (props.variableDefaultFunction.Equals("NONE"))
                                {
                                    props.variableDefaultType = "NONE";
                                }
                                else
                                {
                                    props.variableDefaultType = "function";
                                }
                            }
                            if (props.variableDefaultType.Equals("function"))
                            {
                                // For "function", any earlier default is replaced by a UqlFunction
                                // default. Its values are seven strings in a fixed order:
                                // function, date format, the first unit-ago value, the second
                                // unit-ago value, their two offsets, and dateOp.
                                props.variableDefault = new UserControlProperties.DefaultValue();

                                props.variableDefault.type = (int)Parameter.Types.UqlFunction;
                                props.variableDefault.values = new List<string> { props.variableDefaultFunction, props.functionDateFormat, props.functionUnitAgo, props.functionUnitAgoTwo, props.functionUnitAgoOffset, props.functionUnitAgoTwoOffset, props.dateOp };
                            }
                            Condition uqlCon = null;
                            // The function default is evaluated against the first hierarchy's
                            // formula. hs.First() throws on an empty list.
                            if (props.variableDefault?.type == (int)Parameter.Types.UqlFunction)
                            {
                                uqlCon = await GlobalVariable.GetValueFromFunction(new UsersProperty() { Value = props.variableDefault.values, Key = hs.First().formula });
                            }
                            // Type 9 charts and kpi-change controls keep only their first
                            // hierarchy, so they add at most one filter. For example, three
                            // hierarchies are cut to one.
                            if (m.type == 9 || props.type == "kpi-change")
                            {
                                if (hs.Count > 0)
                                {
                                    var firstHs = new List<HierarchyInfo>();
                                    firstHs.Add(hs.FirstOrDefault());
                                    hs = firstHs;
                                }
                            }
                            if (props.variableDefault?.type == (int)Parameter.Types.UqlFunction)
                            {
                                uqlCon = await GlobalVariable.GetValueFromFunction(new UsersProperty() { Value = props.variableDefault.values, Key = hs.First().formula });
                            }
                            foreach (HierarchyInfo h in hs)
                            {
                                // The stored datasourceId is the first data source id found in the
                                // hierarchy's formula.
                                var id = TableFrom.TableFromPivot.GetDatasourceInFormulaInt(h.formula).Item2.First();

                                // The key joins the detail's datasourceId and the hierarchy name
                                // as one string. For example, data source 12 with dimension City
                                // becomes "12City". The first chart to claim a key wins, and later
                                // charts with the same key add nothing.
                                if (!userControlFilters.Any(u => (u.datasourceId + u.dimensionName).Equals(datasourceId + h.Name)))
                                {
                                    // variableType falls back to -1 when there is no default.
                                    // defaultValue holds element 1 of each parameter of the
                                    // evaluated condition, or null when no function default was
                                    // evaluated.
                                    userControlFilters.Add(new UserControlFilter()
                                    {
                                        chartInPageId = m.pageId,
                                        values = props.variableDefault?.values,
                                        valuesCaption = props.variableDefault?.valuesCaption,
                                        variableType = props.variableDefault?.type ?? -1,
                                        dimensionName = h.Name,
                                        id = props.variableId,
                                        defaultValue = uqlCon != null ? uqlCon.Parameters.Select(p => p[1]).ToList() : null,
                                        datasourceId = id,
                                        disableClear = props.disableClear,
                                        localVariableName = props.localVariable
                                    });
                                }
                            }
                        }
                    }
                    catch
                    {
                        BLL.Process.Debugger.LogString(string.Format("### [Dashboards Get] Exception {0} - {1}", m.id, m.title));
                    }
                }

                //users language
                var detail = Security.Users.UsersDetail.Decode(user.Detail);
                // lang is null when the user has no usable detail. Any value other than Persian,
                // including null, selects the Gregorian calendar below.
                var lang = detail?.GetLanguage();

                // Each chart is left-joined to its message in the Chart section for the user's
                // language. The title uses the translated message when one exists and falls back
                // to the chart name otherwise.
                var chartData = (from c in menuChart
                                 join lng in db.tbl_Messages on new { c.id, type = (int)BLL.Language.Messages.Section.Chart, lang = detail.GetLanguage() } equals new { id = lng.ObjectId, type = lng.ObjectType, lang = lng.Lang } into outer
                                 from x in outer.DefaultIfEmpty()
                                 select new { c, x })
                                 .Select(m =>
                                 {
                                     // If a chart fails here, it is logged and returned as null,
                                     // and the Where below drops it, so one bad chart does not
                                     // fail the page.
                                     try
                                     {
                                         // A null detail is read as an empty dictionary, so each
                                         // of the five keys below then becomes null.
                                         var chartDetail = serializers.Deserialize<IDictionary<string, object>>((m.c.detail ?? "{}"));
                                         // When the chart has no data source, the lookup uses key
                                         // 0.
                                         var ds = new DashboardAppDataEntities().tbl_DataSources.Find(m.c.datasoutceId ?? 0);
                                         Calendar nowCalendar;
                                         // The same instant yields different year, month and day
                                         // fields under the Persian and Gregorian calendars, so
                                         // the client receives date parts in the user's calendar.
                                         if (lang == Security.Users.UsersDetail.Languages.Persian)
                                         {
                                             nowCalendar = new PersianCalendar();
                                         }
                                         else
                                         {
                                             nowCalendar = new GregorianCalendar();
                                         }

                                         // Diff is the number of seconds since the data source's
                                         // last refresh; a refresh 90 seconds ago gives 90.
                                         // Without a data source or a LastRefresh, Diff is -1 and
                                         // the date fields show the current time, so Diff is the
                                         // only way to tell the two cases apart.
                                         double diffSecond = ds == null || ds.LastRefresh == null ? -1 : (DateTime.Now - (ds?.LastRefresh ?? DateTime.Now)).TotalSeconds;
                                         var lastRefresh = new
                                         {
                                             Y = nowCalendar.GetYear(ds?.LastRefresh ?? DateTime.Now),
                                             M = nowCalendar.GetMonth(ds?.LastRefresh ?? DateTime.Now),
                                             D = nowCalendar.GetDayOfMonth(ds?.LastRefresh ?? DateTime.Now),
                                             h = nowCalendar.GetHour(ds?.LastRefresh ?? DateTime.Now),
                                             m = nowCalendar.GetMinute(ds?.LastRefresh ?? DateTime.Now),
                                             s = nowCalendar.GetSecond(ds?.LastRefresh ?? DateTime.Now),
                                             Diff = diffSecond
                                         };
                                         // Hierarchies and SeriesLevel are sent as empty strings.
                                         // detail is cut down to five keys, and every other key in
                                         // the stored detail is left out of the response.
                                         return new
                                         {
                                             id = m.c.id,
                                             type = m.c.type,
                                             Hierarchies = "",
                                             SeriesLevel = "",
                                             isCustom = m.c.isCustom,
                                             pageId = m.c.pageId,
                                             detail = serializers.Serialize(new
                                             {
                                                 chartProp = chartDetail.ContainsKey("chartProp") == true ? chartDetail["chartProp"] : null,
                                                 calculatedFields = chartDetail.ContainsKey("calculatedFields") == true ? chartDetail["calculatedFields"] : null,
                                                 dataType = chartDetail.ContainsKey("dataType") == true ? chartDetail["dataType"] : null,
                                                 combo = chartDetail.ContainsKey("combo") == true ? chartDetail["combo"] : null,
                                                 tableInfo = chartDetail.ContainsKey("tableInfo") == true ? chartDetail["tableInfo"] : null,
                                             }),
                                             title = m.x?.Message ?? m.c.title,
                                             datasoutceId = m.c.datasoutceId,
                                             lastRefresh = lastRefresh,
                                             desc = m.c.desc
                                         };
                                     }
                                     catch
                                     {
                                         BLL.Process.Debugger.LogString(string.Format("### [Dashboards Get] Exception {0} - {1}", m.c.id, m.c.title));
                                         return null;
                                     }
                                 })
                                 .Where(y => y != null)
                                 .ToList();

                DatasourceColumnsInterRelation rel = DatasourceColumnsInterRelation.GetInstance(null);

                // dSources lists the data sources related to the chart's own data source. For
                // charts without one, it comes from walking combo-kpi details. canEdit is the
                // chart's whole permission entry.
                var menuCharts = (from m in chartData
                                  select new
                                  {
                                      id = m.id,
                                      datasoutceId = m.datasoutceId,
                                      detail = m.detail,
                                      pageId = m.pageId,
                                      title = m.title,
                                      type = m.type,
                                      isCustom = m.isCustom,
                                      dSources = (m.datasoutceId != null) ? rel.GetRelatedDatasourceNew((int)m.datasoutceId) : getComboTypeInnerDatasource(m.id, m.detail),
                                      canEdit = authIds.FirstOrDefault(a => a.Id == m.id),
                                      lastRefresh = m.lastRefresh,
                                      desc = m.desc,
                                  })
                                  .ToList();

                // Forms linked to this menu. Their permissions are fetched in one call, just as
                // for the charts.
                var menuForms = (from m in db.tbl_Menu_Form
                                 where m.MenuId == Id
                                 select new
                                 {
                                     name = m.tbl_Forms.Name,
                                     id = m.FormId,
                                     type = "form",
                                 }).ToList();
                var formPermissions = Permissions.getObjectPemissions(Permissions.ObjectType.Form, menuForms.Select(m => m.id).ToList(), User.Identity.Name);

                // A form is kept whenever getObjectPemissions returns any entry for its id. Unlike
                // charts, no ViewPermission flag is tested here.
                var formList = (from m in menuForms
                                where formPermissions.Any(a => a.Id == m.id)
                                select new
                                {
                                    name = m.name,
                                    id = m.id,
                                    type = "form",
                                    canEdit = formPermissions.FirstOrDefault(a => a.Id == m.id),
                                })
                                .ToList();


                // The published URL belongs to this user and this menu. It is null in the response
                // when nothing has been published.
                var published = db.tbl_PublishDashboard.FirstOrDefault(m => m.MenuId == Id && m.UserId == user.Id);

                // The category can be missing, so the log writes a null CategoryName instead of
                // failing.
                tbl_MenuCategories theMenuCategory = db.tbl_MenuCategories.Find(menu.MenuCategoryId);
                // The View/Ok entry is written only after every earlier step has succeeded, so a
                // load that throws before this point leaves no such entry.
                await LogManager.Instance.Log(this, "Menu", "View", "Ok", menu.Name, JsonConvert.SerializeObject(new { MenuName = menu.Name, CategoryName = theMenuCategory?.Name }));

                bool isFavorite = db.tbl_FavoriteMenus.Any(m => m.MenuId == Id && m.userId == user.Id);

                // page carries the user's ForceChangePass flag. pageSwiching is read from the
                // decoded user detail, so that detail must be present at this point.
                return Ok(new
                {
                    isFavorite = isFavorite,
                    forms = formList,
                    charts = menuCharts,
                    userControlFilters = userControlFilters,
                    pageInfo = pageInfo,
                    pageId = pageId,
                    edit = canEdit,
                    lang = lang,
                    page = user.ForceChangePass,
                    title = menu.Name,
                    url = published?.Url,
                    pageSwiching = detail.PageSwiching,
                    showTitle = menu.showTitle,
                    showTitleFullscreen = menu.showTitleFullscreen,
                });
            }
        }

        /// <summary>
        /// This collects the data sources behind a "combo-kpi" chart. Each selected chart adds its
        /// related data sources, or, if it has none, it recurses into its own combo detail. Any
        /// other dataType returns an empty list. A chart already seen (the combo itself or one
        /// reached before) is not entered again, so a combo that contains itself, directly or
        /// through others, ends. A null detail makes DeserializeAnonymousType throw.
        /// </summary>
        private List<int> getComboTypeInnerDatasource(int id, string detail, HashSet<int> seen = null)
        {
            // Only the outermost call creates the set, seeded with the combo's own id. All
            // recursive calls share and extend that same set.
            seen = seen ?? new HashSet<int> { id };
            using (var db = new DashboardAppDataEntities())
            {
                // Only combo and dataType are read from the detail; any other property is ignored.
                var combo = JsonConvert.DeserializeAnonymousType(detail, new { combo = new BLL.Process.DataProvider.Combo(), dataType = "" });
                List<int> res = new List<int>();
                if ("combo-kpi".Equals(combo?.dataType))
                {
                    var rel = DatasourceColumnsInterRelation.GetInstance(null);
                    // Each selected chart is looked up by Id. An unknown Id yields null and is
                    // skipped below, and a null selectedChart list makes the loop run zero times.
                    List<tbl_Charts> selectedCharts = combo?.combo?.selectedChart?.Select(c =>
                       db.tbl_Charts.FirstOrDefault(r => r.Id == c.Id)
                    )?.ToList();
                    for (int i = 0; i < (selectedCharts?.Count ?? 0); i++)
                    {
                        var chart = selectedCharts[i];
                        if (chart != null)
                        {
                            var ds = chart.tbl_DataSources.FirstOrDefault();
                            // Example: combo A selects B, which has data source 5, and C, which
                            // has none and is itself a combo selecting D with data source 7. The
                            // result is the sources related to 5 plus those related to 7.
                            List<int> dss = ds == null ? (seen.Add(chart.Id) ? getComboTypeInnerDatasource(chart.Id, chart.Detail, seen) : new List<int>()) : rel.GetRelatedDatasourceNew((int)(ds?.Id ?? -1));
                            res.AddRange(dss);
                        }
                    }
                }
                // A data source reached through several charts appears only once.
                return res.Distinct().ToList();
            }
        }


        /// <summary>
        /// Needs both the functional Chart permission and view permission on this chart. Otherwise
        /// it returns a JSON object with Result false instead of an error. Unlike Get, it returns
        /// the full stored detail and the untranslated chart name, and it does not walk combo
        /// charts.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getSingleChartInfo(int chartId, int chartInPageId)
        {
            bool HasFunctionalPermission = Permissions.HasFunctionalPermission(Permissions.ModuleItems.Chart, User.Identity.Name);
            bool HasAccessToChart = Permissions.HasPermissionForAction(Permissions.ObjectType.Chart, chartId, (int)Permissions.ActionType.View, User.Identity.Name);
            if (HasFunctionalPermission && HasAccessToChart)
            {
                var db = new DashboardAppDataEntities();

                // An unknown chartId gives a null chart, and the next line then throws.
                tbl_Charts chart = db.tbl_Charts.Find(chartId);

                var ds = chart.tbl_DataSources.FirstOrDefault();

                var detail = Security.Users.getUserByUsername(User.Identity.Name)?.Detail;
                Calendar nowCalendar;
                // A user without detail gets a null lang and therefore the Gregorian calendar.
                var userDetail = detail != null ? Security.Users.UsersDetail.Decode(detail) : null;
                var lang = userDetail?.GetLanguage();
                if (lang == Security.Users.UsersDetail.Languages.Persian)
                {
                    nowCalendar = new PersianCalendar();
                }
                else
                {
                    nowCalendar = new GregorianCalendar();
                }

                // Uses the same rule as Get: seconds since the last refresh, or -1 with the date
                // fields set to the current time.
                double diffSecond = ds == null || ds.LastRefresh == null ? -1 : (DateTime.Now - (ds.LastRefresh ?? DateTime.Now)).TotalSeconds;
                var lastRefresh = new
                {
                    Y = nowCalendar.GetYear(ds?.LastRefresh ?? DateTime.Now),
                    M = nowCalendar.GetMonth(ds?.LastRefresh ?? DateTime.Now),
                    D = nowCalendar.GetDayOfMonth(ds?.LastRefresh ?? DateTime.Now),
                    h = nowCalendar.GetHour(ds?.LastRefresh ?? DateTime.Now),
                    m = nowCalendar.GetMinute(ds?.LastRefresh ?? DateTime.Now),
                    s = nowCalendar.GetSecond(ds?.LastRefresh ?? DateTime.Now),
                    Diff = diffSecond
                };
                // When the chart has no data source, related sources are requested for id -1.
                DatasourceColumnsInterRelation rel = DatasourceColumnsInterRelation.GetInstance(null);
                var authIds = Permissions.getObjectPemissions(Permissions.ObjectType.Chart, new List<int> { chartId }, User.Identity.Name);

                return Json(new
                {
                    id = chart.Id,
                    type = chart.Type,
                    isCustom = chart.IsCustom,
                    detail = chart.Detail,
                    title = chart.Name,
                    dSources = rel.GetRelatedDatasourceNew((int)(ds?.Id ?? -1)),
                    canEdit = authIds.FirstOrDefault(a => a.Id == chartId),
                    lastRefresh = lastRefresh,
                    desc = chart.Description,
                    datasoutceId = ds?.Id,
                    pageId = chartInPageId
                });
            }
            // Reached when either permission is missing.
            return Json(new { Result = false, Message = "AccessDenied!" });
        }


        /// <summary>
        /// Requires the Dashboard functional permission and edit permission on the target menu. The
        /// chart is then linked, and getSingleChartInfo returns its info with the new link's Id as
        /// pageId. That call checks chart permissions again, so a caller without them gets Result
        /// false even though the link was created.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult addChartToPage(DashboardPublishHelper.SaveModel model)
        {
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.ModuleItems.Dashboard, User.Identity.Name, routeInfo);
            Permissions.HasPermissionForActionWithException(Permissions.ObjectType.Menu, model.pageId, (int)Permissions.ActionType.Edit, User.Identity.Name, routeInfo);
            tbl_Menu_Chart menuChart = Chart.addChartToPage(model.chartId, model.pageId, routeInfo);
            return getSingleChartInfo(menuChart.ChartId, menuChart.Id);
        }


        /// <summary>
        /// The license is checked first, so no permission lookup runs when sharing is not licensed;
        /// that case throws a plain Exception. Edit permission is checked against model.id, and the
        /// helper's string is returned unchanged.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public string Publish(DashboardPublishHelper.SaveModel model)
        {
            if (!ClientLicenseManager.GetInstance(false).License.ShareDashboard)
            {
                throw new Exception("ماژول انتشار عمومی داشبورد باید به برنامه اضافه شود");
            }
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(Permissions.ObjectType.Menu, model.id, (int)Permissions.ActionType.Edit, User.Identity.Name, routeInfo);
            return DashboardPublishHelper.publishDashboard(model, User.Identity.Name);
        }


    }
}
