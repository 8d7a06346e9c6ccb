/*
 * Serves one chart's data for a drill request. It loads the chart and its datasource, applies the
 * integrity and permission checks, and refreshes the datasources the chart depends on. It then
 * either reuses a cached result JSON or computes one through a GetTableResult provider, and may
 * store the new result. The JSON is parsed into a dictionary and enriched with chart metadata, the
 * last refresh time, comments and timing checkpoints before it is returned. Combo-KPI charts leave
 * early through ComboKpis. All database work in the call goes through one DashboardAppDataEntities
 * context.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using System.Collections.Generic;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using static Web.api.ChartDataController;
using BLL.Process.DataSource;
using BLL.Language;
using Messages = BLL.Language.Messages;
using System.Runtime;
using BLL.Process.PageUser;
using static BLL.Process.DataSource.Helper;
using BLL.Process.Backup;
using BLL.Log.Messengers;
using BLL.Log.Logger;
using Newtonsoft.Json;
using System.Text;
using EDMs;
using BLL.Security;
using static BLL.Process.DataSource.Helper;
using System.Security.Cryptography;
using System.Data.Entity.Core.EntityClient;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;
using BLL.Process.Deploy;
using System.Security.Policy;
using System.Web;
using Web.UI.Services;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {

        /// <summary>
        /// Returns the chart result as a dictionary. It throws UserErrorException when the
        /// integrity check blocks drawing, and the View permission check throws when it fails. Most
        /// steps append a label with the elapsed milliseconds to xtimeList, which is returned so
        /// the time of each step can be seen.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<Dictionary<string, object>> Drill(ChartDataModel dataModel, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            List<String> xtimeList = new List<String>();


            // Applied first, so every later step sees the model with its defaults filled in.
            dataModel.setDefault();

            xtimeList.Add("1=" + stopwatch.ElapsedMilliseconds);
            var db = new DashboardAppDataEntities();

            {

                // Only a request that selects members is logged. The entry names the page and
                // chart found through the tbl_Menu_Chart row at ChartInPageId; a missing row
                // leaves those names empty in the message.
                if (dataModel?.selectedItem != null)
                {
                    var tmp =
                        db.tbl_Menu_Chart.Find(dataModel.ChartInPageId);

                    await LogManager.Instance.Log(this, "Filter", "View", "Ok", $"{tmp?.tbl_Menus?.Name} / {tmp?.tbl_Charts?.Name} / {string.Join(", ", dataModel.selectedItem)}", JsonConvert.SerializeObject(new
                    {
                        Description = "drill down",
                        Page = tmp?.tbl_Menus?.Name,
                        Chart = tmp?.tbl_Charts?.Name,
                        Members = dataModel.selectedItem,
                    }), null);
                }

                if (dataModel.drillDown != null)
                {
                    // Entries with a null key are dropped before the list becomes the drill stack.
                    dataModel.drillDown = dataModel.drillDown.Where(m => m.key != null).ToList();
                }

                // Both names default to the signed-in user. filterUsername goes only to ComboKpis
                // here. variableUsername drives the permission checks, the result providers, the
                // related refreshes and the language.
                if (dataModel.filterUsername == null) dataModel.filterUsername = User.Identity.Name;
                if (dataModel.variableUsername == null) dataModel.variableUsername = User.Identity.Name;

                #region castDatetimeToGregorian
                // When fromCombo is set, a freshly computed result is never written to the cache.
                var castDatetimeToGregorian = dataModel.fromCombo;
                #endregion

                #region Time
                var startTime = DateTime.Now;
                var jss = new JavaScriptSerializer();
                #endregion

                xtimeList.Add("1=" + stopwatch.ElapsedMilliseconds);
                #region Load routeInfo from call method

                var routeInfo = LogManager.GetRouteInfo(this);

                #endregion

                EDMs.tbl_Charts selectChart = null;
                var dataSourceId = -1;
                // chartId -1 means no stored chart. The request must then bring its own ChartInfo,
                // and the integrity and permission checks are skipped.
                if (dataModel.chartId != -1)
                {
                    selectChart = (from m in db.tbl_Charts where m.Id == dataModel.chartId select m).FirstOrDefault();
                    // Takes the first linked datasource's id, narrowed from long to int, or 0 when
                    // the chart has none.
                    dataSourceId = (int)(selectChart.tbl_DataSources.FirstOrDefault()?.Id ?? 0);

                    xtimeList.Add("1.1=" + stopwatch.ElapsedMilliseconds);
                    // The throw needs all three conditions: a license with SecurityCert, a failed
                    // signature check on the chart row, and NO_DRAW among the configured integrity
                    // fail actions. Without all three, drawing goes on.
                    if(ClientLicenseManager.GetInstance().License.SecurityCert &&
                        !BLL.Security.Integrity.Instance.CheckSign(selectChart, routeInfo))
                    if (GeneralSetting.GetInstance().integrityFailActions?.Contains(BLL.Security.Integrity.INTEGRITY_FAIL_ACTION.NO_DRAW) == true)
                        throw new UserErrorException("نمودار به طور غیر مجاز تغییر کرده است");

                    xtimeList.Add("1.2=" + stopwatch.ElapsedMilliseconds);
                    // Replaces any ChartInfo the request carried with the one built from the
                    // stored chart.
                    dataModel.ChartInfo = ChartInfo.GetChartInfo(selectChart, dataSourceId);
                    xtimeList.Add("1.3=" + stopwatch.ElapsedMilliseconds);
                }

                // Only dataType is read from Detail. If the request type equals combo-kpi,
                // ignoring case (for example "Combo-KPI"), or dataType equals it exactly, the call
                // goes to ComboKpis.
                var query = JsonConvert.DeserializeAnonymousType(dataModel.ChartInfo.Detail, new
                {
                    dataType = ""
                });

                xtimeList.Add("1.4=" + stopwatch.ElapsedMilliseconds);
                if (dataModel.type.Equals("combo-kpi", StringComparison.CurrentCultureIgnoreCase) || "combo-kpi".Equals(query?.dataType))
                {
                    return await ComboKpis(dataModel.ChartInfo, cancellationToken, dataModel.filterUsername, dataModel.variableUsername, dataModel);
                }

                xtimeList.Add("1.5=" + stopwatch.ElapsedMilliseconds);
                var isNoSqlChart = false;

                // An OLAP datasource with no Query is treated as a no-SQL chart. It is not
                // refreshed, it gets the OLAP result provider, and its related-datasource list
                // holds only its own id.
                var ds = new BLL.Process.DataSource.DataSourceAddMsOlap(dataModel.ChartInfo.DataSourceId, routeInfo);
                if (ds.Type == (int)DataSourceType.Olap && ds.Query == null)
                {
                    isNoSqlChart = true;
                }

                xtimeList.Add("1.6=" + stopwatch.ElapsedMilliseconds);
                // The ChartInfo datasource row must exist, because its Id and the row are handed
                // to the refresh.
                var dataSourceRow = db.tbl_DataSources.FirstOrDefault(m => m.Id == dataModel.ChartInfo.DataSourceId);
                xtimeList.Add("1.7=" + stopwatch.ElapsedMilliseconds);
                if (!isNoSqlChart)
                {
                    // Refreshes the chart's own datasource for the signed-in user before any data
                    // is read.
                    await RefreshManager.GetInstance().Refresh(
                        new BLL.Process.DataSource.RefreshManager.Request()
                        {
                            DatasourceId = dataSourceRow.Id,
                            Datasource = dataSourceRow,
                            SessionUsername = User.Identity.Name,
                        }, false, routeInfo);
                }

                xtimeList.Add("1.8=" + stopwatch.ElapsedMilliseconds);
                #region for summary

                xtimeList.Add("2=" + stopwatch.ElapsedMilliseconds);
                var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                // Applies when a stored chart receives filter hierarchies. Each of Hierarchies,
                // SeriesLevel and Where is recomputed from three inputs: the request's value, the
                // default from a fresh GetChartInfo of the chart, and the current value.
                if (dataModel.filterHierarchy != null && dataModel.chartId != -1)
                {
                    if (dataModel.filterHierarchy.Hierarchies != null || dataModel.filterHierarchy.SeriesLevel != null ||
                        dataModel.filterHierarchy.Where != null)
                    {
                        var defaultChartInfo = ChartInfo.GetChartInfo(dataModel.chartId);

                        dataModel.ChartInfo.Hierarchies = UpdateGlobalVariableAndUserProperty(
                            dataModel.filterHierarchy.Hierarchies, defaultChartInfo.Hierarchies,
                            dataModel.ChartInfo.Hierarchies);
                        dataModel.ChartInfo.SeriesLevel = UpdateGlobalVariableAndUserProperty(
                            dataModel.filterHierarchy.SeriesLevel, defaultChartInfo.SeriesLevel,
                            dataModel.ChartInfo.SeriesLevel);
                        dataModel.ChartInfo.Where = UpdateGlobalVariableAndUserProperty(
                            dataModel.filterHierarchy.Where, defaultChartInfo.Where, dataModel.ChartInfo.Where);
                    }
                }


                var gb = BLL.Security.Users.UsersDetail.GetUserGlobalVariables(user);

                var localVariable = dataModel.userControlFilter?.Where(m => m.variableType == UsersProperty.ValuesTypeEnum.Local).ToList();

                // Clears embedded on every hierarchy in a list and skips null lists. It runs
                // before dataModel is serialized into the cache key, so the key always sees these
                // fields as null.
                void cleanXmlEmbedd(List<HierarchyInfo> h)
                {
                    h?.ForEach(m => m.embedded = null);
                }

                cleanXmlEmbedd(dataModel.ChartInfo.Hierarchies);
                cleanXmlEmbedd(dataModel.ChartInfo.Where);
                cleanXmlEmbedd(dataModel.ChartInfo.SeriesLevel);

                var hasEditPermission = false;
                if (dataModel.chartId != -1)
                {
                    xtimeList.Add("2.6=" + stopwatch.ElapsedMilliseconds);
                    // The View check throws when access is missing. The Edit check only sets the
                    // flag that is returned as EditPermission.
                    Permissions.HasPermissionForActionWithException(Permissions.ResouceType.Chart,
                        dataModel.chartId, Permissions.ActionType.View, dataModel.variableUsername, routeInfo);

                    xtimeList.Add("2.7=" + stopwatch.ElapsedMilliseconds);
                    hasEditPermission = Permissions.HasPermissionForAction(Permissions.ResouceType.Chart, dataModel.chartId,
                        Permissions.ActionType.Edit, dataModel.variableUsername, routeInfo);
                }

                xtimeList.Add("3=" + stopwatch.ElapsedMilliseconds);

                #region Get SqlResultProvider

                GetTableResult gettableResult = null;

                // Uses the same test as the no-SQL flag. Only the SQL provider receives TableInfo,
                // _notEditMode and getQuery.
                if (ds.Type == (int)DataSourceType.Olap && ds.Query == null)
                {
                    gettableResult = new BLL.Process.DataProvider.OlapForm.GetOlapResult(dataModel.variableUsername, dataModel.resultRows);
                    isNoSqlChart = true;
                }
                else
                {
                    gettableResult = new GetTableResult(dataModel.variableUsername, dataModel.TableInfo, dataModel.resultRows, dataModel._notEditMode, dataModel.getQuery);
                }

                // Hands the chart and the request's cancellation token to whichever provider was
                // chosen.
                gettableResult.SetChartInfo(dataModel.ChartInfo, cancellationToken);

                #endregion

                xtimeList.Add("4=" + stopwatch.ElapsedMilliseconds);
                // A Stack built from a list pushes the items in order, so the last drill step pops
                // first. For example, [year, month] yields month, then year.
                var drillDown =
                    new Stack<KeyValue>(dataModel?.drillDown ?? new List<KeyValue>());

                var relateDs = new List<int>();
                if (isNoSqlChart)
                {
                    relateDs.Add(dataModel.ChartInfo.DataSourceId ?? -1);
                }
                else
                {
                    // The related datasources come from the inter-relation definitions of the
                    // chart's datasource; a missing id is passed as -1.
                    relateDs.AddRange(DatasourceColumnsInterRelation.GetInstance(null)
                        .GetRelatedDatasourceNew(dataModel.ChartInfo.DataSourceId ?? -1).ToList());
                }

                #endregion

                xtimeList.Add("5=" + stopwatch.ElapsedMilliseconds);

                // For a Join datasource, the ids in the selectedDs of its Detail are added as
                // well. Any failure here, such as a missing row or an unparsable id, is swallowed
                // and leaves relateDs unchanged, because AddRange runs only after every id has
                // parsed.
                try
                {
                    if (!isNoSqlChart)
                    {
                        if ((dataModel?.ChartInfo?.DataSourceId ?? -1) > 0)
                        {
                            var chartDataSource = db.tbl_DataSources.FirstOrDefault(m => m.Id == dataModel.ChartInfo.DataSourceId);

                            if (chartDataSource.Type == (int)DataSourceType.Join)
                            {
                                var deserializeDs = jss.Deserialize<JoinDatasourseModel>(chartDataSource.Detail);

                                // Each entry keeps the number before its dash: "12-3" becomes 12,
                                // and "12" with no dash stays 12.
                                var joinedDs = deserializeDs.selectedDs.Select(m => int.Parse(Regex.Replace(m, @"(\d+)-\d+", "$1")))
                                    .ToList();

                                relateDs.AddRange(joinedDs.Distinct());
                            }
                        }
                    }
                }
                catch (Exception) { }

                xtimeList.Add("6=" + stopwatch.ElapsedMilliseconds);
                // Every datasource that GetRelatedDatasource reports for the ChartInfo is
                // refreshed in turn for variableUsername, before the cache is consulted.
                if (!isNoSqlChart)
                {
                    var tmpList = GetTableResult.GetRelatedDatasource(dataModel.ChartInfo);

                    if (tmpList != null)
                    {
                        foreach (var tmp in tmpList)
                        {

                            await RefreshManager.GetInstance().Refresh(
                            new BLL.Process.DataSource.RefreshManager.Request()
                            {
                                DatasourceId = tmp,
                                SessionUsername = dataModel.variableUsername,
                            }, false, routeInfo);

                        }
                    }
                }
                var cacheSerializer = new JavaScriptSerializer();
                // Lifts the serializer's length cap so that large results can still be parsed into
                // the returned dictionary.
                cacheSerializer.MaxJsonLength = Int32.MaxValue;
                xtimeList.Add("7=" + stopwatch.ElapsedMilliseconds);
                // The chart Detail also holds the filter exception settings and the chart
                // properties that the editable test reads.
                var filterException =
                    JsonConvert.DeserializeObject<FilterException>(dataModel.ChartInfo.Detail);

                List<UsersProperty> globalFilters;
                {
                    // getGlobalFilters combines the request's filter inputs. The request's
                    // globalFilters are appended afterwards, and the list is created if it came
                    // back null. The provider then works with the merged list.
                    globalFilters =
                        getGlobalFilters(dataModel.otherFilters, dataModel.userControlFilter,
                            isNoSqlChart,
                            dataModel.ChartInfo, dataModel.ChartInPageId, User.Identity.Name, filterException,
                            dataModel.etcFilters);
                    if (dataModel.globalFilters != null)
                    {
                        globalFilters = globalFilters ?? new List<UsersProperty>();
                        globalFilters.AddRange(dataModel.globalFilters);
                    }
                    gettableResult.SetGlobalFilters(globalFilters);
                }


                xtimeList.Add("8=" + stopwatch.ElapsedMilliseconds);
                // The key is the whole request model followed by the merged filters. Any change to
                // either, including drill steps and usernames, gives a different hash.
                var strKey = JsonConvert.SerializeObject(dataModel) +
                             JsonConvert.SerializeObject(globalFilters);


                #region check chartId record in DataAppDbV2Entities and Doesn't contain :currentUserName

                xtimeList.Add("8.1=" + stopwatch.ElapsedMilliseconds);

                // Caching starts from the license Cache flag and is off when the manager or
                // license is null.
                var activeCache = ClientLicenseManager.GetInstance()?.License?.Cache ?? false;

                xtimeList.Add("8.2=" + stopwatch.ElapsedMilliseconds);
                var isEditableChart = filterException?.chartProp?.info?.selectable == "edit";
                // True when any related datasource has a SystemType outside 0, 5, 6 and 8, which
                // turns caching off. For example, related types 6 and 1 give true, so no cache is
                // used. Types 6 and 8 give false, and the license flag decides.
                var usecache = db.tbl_DataSources.Any(m => relateDs.Contains((int)m.Id)
                                 && m.SystemType != 6
                                 && m.SystemType != 8
                                 && m.SystemType != 0
                                 && m.SystemType != 5
                             );

                xtimeList.Add("8.3=" + stopwatch.ElapsedMilliseconds);

                if (usecache)
                {
                    activeCache = false;
                }

                // A chart whose selectable property is edit never uses the cache.
                if (isEditableChart)
                {
                    activeCache = false;
                }

                string cacheHash = null, cacheJson = null;
                if (activeCache)
                {
                    // The hash is the Base64 of the SHA-256 of the UTF-8 key, so the same request
                    // and filters always give the same hash.
                    cacheHash = Convert.ToBase64String(new SHA256CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(strKey)));

                    // Picks the newest cache row with this hash whose datasource links are all
                    // still valid. WHERE drops links to any datasource refreshed after the row was
                    // written, and HAVING requires the surviving links to equal relateDs in
                    // number. For example, with two related datasources, a row whose second
                    // datasource was refreshed after createDate keeps only one link; 1 ≠ 2, so the
                    // row is skipped.
                    var query_ = @"SELECT TOP 1 MAX(c.result)
                                                FROM tbl_DataSources d
                                                     INNER JOIN tbl_Cache_Datasource cd ON d.id = cd.datasourceid
                                                     INNER JOIN tbl_Cache c ON c.id = cd.CacheId
                                                WHERE Hash = @hash
                                                      AND(c.createDate > d.LastRefresh
                                                           OR d.LastRefresh IS NULL)
                                                GROUP BY c.id
                                                HAVING COUNT(d.id) = @count
                                                ORDER BY MAX(c.createDate) DESC; ";


                    // FirstOrDefault gives null when no row qualifies, and that leads to a fresh
                    // computation.
                    cacheJson = db.Database.SqlQuery<string>(query_,
                        new SqlParameter("@hash", cacheHash),
                        new SqlParameter("@count", relateDs.Count())).FirstOrDefault();

                }
                #endregion

                // Records whether the result came from the cache; the value is returned as
                // fromNewCache.
                var from_cache_before = cacheJson != null;

                if (cacheJson == null)
                {
                    // On a miss, the provider computes the result for the drill stack. Calculated
                    // fields from the chart Detail are added, and then sortMeasureAndCalcTop runs
                    // with resultRows.
                    xtimeList.Add("8.4=" + stopwatch.ElapsedMilliseconds);
                    // generate new json based on DB
                    cacheJson = await gettableResult.getResult(drillDown, dataModel.userVariable, routeInfo, dataModel);

                    xtimeList.Add("9=" + stopwatch.ElapsedMilliseconds);
                    cacheJson = DataPostProcessor.CalculatedFields(cacheJson, dataModel.ChartInfo.Detail);

                    xtimeList.Add("10=" + stopwatch.ElapsedMilliseconds);
                    cacheJson = ProviderHelper.sortMeasureAndCalcTop(dataModel.ChartInfo, cacheJson,
                        dataModel.resultRows);

                    // Only the boolean result field is read, and a missing field reads as false.
                    var cacheJsonAnomynos = JsonConvert.DeserializeAnonymousType(cacheJson, new
                    {
                        result = false,
                    });

                    if (activeCache)
                    {
                        // A fresh result is stored only for a stored chart, only when it is not
                        // from a combo, and only when it reports result true. It is linked to
                        // every related datasource, so a later refresh of any one of them stops it
                        // from matching.
                        if (dataModel.chartId != -1 &&
                            !castDatetimeToGregorian &&
                            cacheJsonAnomynos.result == true)
                        {

                            var cache = new tbl_Cache()
                            {
                                createDate = DateTime.Now,
                                Hash = cacheHash,
                                Result = cacheJson,
                            };
                            relateDs.ForEach(m => cache.tbl_Cache_Datasource.Add(new tbl_Cache_Datasource() { DatasourceId = m })); ;
                            cache.ChartId = dataModel.chartId;
                            db.tbl_Cache.Add(cache);

                            try
                            {
                                // A failed insert is logged with the datasource ids, chart and
                                // hash, then rethrown, so the whole request fails.
                                db.SaveChanges();
                            }
                            catch (Exception)
                            {
                                BLL.Process.Debugger.LogString($"### Exception cache insert, DatasourceId={String.Join("-", relateDs)} cache.ChartId={cache.ChartId} hash={cacheHash}");
                                throw;
                            }
                        }
                    }
                }

                xtimeList.Add("11=" + stopwatch.ElapsedMilliseconds);
                #region Save History in Cache

                List<string> globalVariableInChart = GetGlobalVariableInChart(dataModel.ChartInfo, ds);

                // The language comes from the decoded Detail of the variableUsername user.
                var lang = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(dataModel.variableUsername)?.Detail)?.GetLanguage();

                xtimeList.Add("12=" + stopwatch.ElapsedMilliseconds);
                // Loads the datasource row again by ds.Id to read LastRefresh; the row must exist.
                var dsTmp = db.tbl_DataSources.Find(ds.Id);

                // Language 0 picks the Persian calendar. Any other value, null included, picks the
                // Gregorian one.
                var calendar = lang == 0 ? (Calendar)new PersianCalendar() : new GregorianCalendar();
                double lastUpdateDiff = -1;

                // Seconds since the last refresh, or -1 when no refresh has run. For example, a
                // refresh 90 seconds ago gives 90.
                lastUpdateDiff = dsTmp.LastRefresh != null ? (DateTime.Now - (dsTmp.LastRefresh ?? DateTime.Now)).TotalSeconds : -1;

                // The date parts of the last refresh in the chosen calendar. When LastRefresh is
                // null the object is built from the current time but is not returned.
                var lastRefresh = new
                {
                    x = calendar.GetYear(dsTmp.LastRefresh ?? DateTime.Now),
                    m = calendar.GetMonth(dsTmp.LastRefresh ?? DateTime.Now),
                    d = calendar.GetDayOfMonth(dsTmp.LastRefresh ?? DateTime.Now),
                    hh = calendar.GetHour(dsTmp.LastRefresh ?? DateTime.Now),
                    mm = calendar.GetMinute(dsTmp.LastRefresh ?? DateTime.Now),
                    ss = calendar.GetSecond(dsTmp.LastRefresh ?? DateTime.Now),
                    diff = lastUpdateDiff
                };


                // The result JSON must be an object, because the cast to a dictionary requires it.
                var history = (Dictionary<string, object>)cacheSerializer.DeserializeObject(cacheJson);

                // Only EditPermission keeps a value the result already holds. The Add calls that
                // follow throw if the result JSON already has the same key.
                if (!history.ContainsKey("EditPermission"))
                {
                    history.Add("EditPermission", hasEditPermission);
                }

                history.Add("chartId", dataModel.chartId);
                history.Add("selectedItem", dataModel.selectedItem);
                history.Add("Description", dataModel.ChartInfo.Description);

                history.Add("LastRefresh", dsTmp.LastRefresh != null ? lastRefresh : null);
                // Uses the translated chart title for the language, or the ChartInfo title when
                // there is none.
                var translatedTitle = Messages.GetTraslate(lang, (int)Messages.Part.Chart, dataModel.chartId) ??
                                        dataModel.ChartInfo.Title;
                history.Add("title", (object)translatedTitle);
                history.Add("DataSourceId", dataModel.ChartInfo.DataSourceId);
                history.Add("where", dataModel.ChartInfo.Where == null ? new List<string>() : dataModel.ChartInfo.Where.Select(m => m.Name));
                history.Add("CubeName", dataModel.ChartInfo.CubeName);
                history.Add("GlobalVariables", globalVariableInChart);
                history.Add("CallTime", new { from = startTime.ToString(), to = DateTime.Now.ToString() });
                history.Add("Dimentions", new
                {
                    where = dataModel.ChartInfo.Where?.Select(m => m.Name).ToList() ?? new List<string>(),
                    row = dataModel.ChartInfo.Hierarchies?.Select(m => m.Name).ToList()??new List<string>(),
                    column = dataModel.ChartInfo.SeriesLevel?.Select(m => m.Name).ToList() ?? new List<string>(),
                });
                history.Add("RefreshDatasource", relateDs);

                history.Add("lang", lang);


                // Comments are loaded for the chart and the provider's FinalWhereList only when
                // the license allows comments on charts. Otherwise an empty list is returned.
                if (ClientLicenseManager.GetInstance().License.CommentOnChart)
                {
                    var comments = BLL.Process.CommentUtils.getComment(dataModel.chartId, gettableResult.FinalWhereList);
                    history.Add("comment", comments);
                }
                else
                {
                    history.Add("comment", new List<BLL.Process.CommentUtils.CommentInfo>());
                }

                history.Add("version", dataModel.ChartInfo.Version);
                if (dataModel.lastVersionInfo != null)
                {
                    // detail is sent only when the request carries lastVersionInfo.
                    history.Add("detail", dataModel.detail);
                }

                // disableFilter is false when the filter exception settings are absent.
                history.Add("disableFilter", filterException?.filterException?.disableFilter ?? false);

                history.Add("filterException", filterException?.filterException);
                // transpose may reshape the dictionary according to the ChartInfo. The keys added
                // after this line are not part of that step.
                history = ProviderHelper.transpose(dataModel.ChartInfo, history);


                history.Add("xtimeList", xtimeList);
                history.Add("fromNewCache", from_cache_before);
                history.Add("cacheEnable", activeCache);


                #endregion


                return history;
            }
        }
    }
}
