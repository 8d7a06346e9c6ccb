/*
 * Builds a per-user list of global filter properties and combines results from the member charts
 * of a combo chart. getGlobalFilterData starts from the user's saved global filter properties and
 * appends entries from three sources in turn: related chart filters, user-control filters and form
 * filters. addRelatedFilterToGlobalFilter handles the related-chart case. getAllData calls getData
 * concurrently for each chart selected in a combo and returns the result with the most series data
 * points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Http;
using Web.Helpers;
using Newtonsoft.Json;
using BLL.Process;
using System.Web.Script.Serialization;
using static BLL.Process.DatasourceColumnsInterRelation;
using EDMs;
using BLL.TableModels;
using BLL.Forms;
using static BLL.Process.ChartInfo;
using System.Diagnostics;
using BLL.Process.DataProvider;
using El = System.Collections.Generic.KeyValuePair<string, object>;
using BLL.Security;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        /// <summary>
        /// Reads a Config JSON body and decrypts its token into the user id, then returns the
        /// accumulated list under "Result". Any exception instead yields a dictionary whose only
        /// key is the exception message, with value 0.
        /// </summary>
        [HttpPost]
        public async Task<Dictionary<string, object>> getGlobalFilterData()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    string inputString =  Request.Content.ReadAsStringAsync().Result;

                    var config = JsonConvert.DeserializeObject<Config>(inputString);

                    var token = config.token;

                    var uid = token.Decrypt();

                    using (var db = new DashboardAppDataEntities())
                    {
                        // Shape template for DeserializeAnonymousType; only dataType and the ids
                        // of the selected charts are read from chart details and formulas.
                        var tmpCombo = new { dataType = "", combo = new { selectedChart = new[] { new { Id = 0 } } } };
                        // Each formula contributes the id of its first selected chart, or 0 when
                        // it has none. For example, a formula whose combo.selectedChart is
                        // [{Id:7},{Id:9}] gives 7, and one without a combo gives 0.
                        List<int> ids = config.formuls.Select(s => JsonConvert.DeserializeAnonymousType(s, tmpCombo).combo?.selectedChart?.FirstOrDefault()?.Id ?? 0).ToList();
                        // Later lookups by chartInPageId search only this list: charts of the
                        // configured data source plus those referenced in ids.
                        List<EDMs.tbl_Charts> charts = await db.tbl_Charts.Where(w => w.DatasourceId == config.datasourceId || ids.Contains(w.Id)).ToListAsync();

                        var dataSource = db.tbl_DataSources.Find(config.datasourceId);
                        // A data source with Status 2 switches the filter keys from the hierarchy
                        // formula to a JSON key that identifies the hierarchy in a cube.
                        bool isOlap = dataSource?.Status == 2;
                        // The cube is taken from the first loaded chart of the configured data
                        // source. OLAP filters from charts on another cube are dropped below.
                        string cubeName = charts.FirstOrDefault(w => w.DatasourceId == config.datasourceId)?.CubeName ?? "";

                        // Everything added below is appended to this list, which is also the
                        // returned result.
                        List<UsersProperty> gf = JsonConvert.DeserializeObject<List<UsersProperty>>(Globals.getUserProps(uid, Convert.ToInt32(VariableTypes.GlobalFilter)));

                        JavaScriptSerializer serializer = new JavaScriptSerializer();

                        foreach (var other in config.relatedFilters)
                        {
                            // A chart is found through its page placement, meaning a
                            // tbl_Menu_Chart row whose Id equals chartInPageId. Filters whose
                            // chart is not in charts are skipped.
                            tbl_Charts c = charts.FirstOrDefault(ch => ch.tbl_Menu_Chart.Any(mc => mc.Id == other.chartInPageId));
                            if (c == null)
                                continue;
                            var combo = JsonConvert.DeserializeAnonymousType(c.Detail, tmpCombo);
                            List<tbl_Charts> tmpList = new List<tbl_Charts>() { c };
                            // For a combo-kpi chart, the filter is applied to each member chart
                            // loaded by id rather than to the container chart.
                            if (combo?.dataType?.Equals("combo-kpi") ?? false)
                                tmpList = combo.combo?.selectedChart?.Select(s => db.tbl_Charts.Find(s.Id)).ToList();
                            tmpList?.ForEach(cc =>
                            {
                                List<HierarchyInfo> hierarchies = (List<HierarchyInfo>)serializer.Deserialize(cc.Hierarchies, typeof(List<HierarchyInfo>));
                                addRelatedFilterToGlobalFilter(other, gf, hierarchies, cc, isOlap, cubeName);
                            });

                        }

                        foreach (var userControl in config.userControlFilters)
                        {
                            // User controls with null values contribute nothing.
                            if (userControl.values != null)
                            {
                                tbl_Charts c = charts.FirstOrDefault(ch => ch.tbl_Menu_Chart.Any(mc => mc.Id == userControl.chartInPageId));
                                // Without a matching chart, the values are stored under the
                                // control's local variable name with a fixed caption.
                                if (c == null)
                                {
                                    UsersProperty up = new UsersProperty() { Caption = "شناسه نقاط انتخاب شده", ValuesType = userControl.variableType, Key = userControl.localVariableName, Value = userControl.values };
                                    gf.Add(up);
                                    continue;
                                }
                                var combo = JsonConvert.DeserializeAnonymousType(c.Detail, tmpCombo);
                                List<tbl_Charts> tmpList = new List<tbl_Charts>() { c };
                                if (combo?.dataType?.Equals("combo-kpi") ?? false)
                                    tmpList = combo.combo?.selectedChart?.Select(s => db.tbl_Charts.Find(s.Id)).ToList();
                                tmpList?.ForEach(cc =>
                                {
                                    List<HierarchyInfo> hierarchies = (List<HierarchyInfo>)serializer.Deserialize(cc.Hierarchies, typeof(List<HierarchyInfo>));
                                    List<HierarchyInfo> seriesLevel = (List<HierarchyInfo>)serializer.Deserialize(cc.SeriesLevel, typeof(List<HierarchyInfo>));
                                    // The dimension is matched by name across both the hierarchies
                                    // and the series levels. A null SeriesLevel counts as empty.
                                    HierarchyInfo h = hierarchies.Concat(seriesLevel ?? new List<HierarchyInfo>()).FirstOrDefault(hi => hi.Name.Equals(userControl.dimensionName));
                                    if (h != null)
                                    {
                                        UsersProperty up;
                                        if (isOlap)
                                        {
                                            // This return leaves only the current lambda call, so
                                            // just this member chart is skipped.
                                            if (!cc.CubeName.Equals(cubeName))
                                                return;
                                            // The key here is JSON with datasourceId, UniqueName
                                            // and CubeName. This differs from the two-field key
                                            // built in addRelatedFilterToGlobalFilter.
                                            var key = JsonConvert.SerializeObject(new { userControl.datasourceId, h.UniqueName, cc.CubeName });
                                            up = new UsersProperty() { Caption = h.Name, ValuesType = userControl.variableType, Key = key, Value = userControl.values };
                                        }
                                        else
                                            up = new UsersProperty() { Caption = h.Name, ValuesType = userControl.variableType, Key = h.formula, Value = userControl.values };
                                        gf.Add(up);
                                    }
                                });

                            }
                        }
                        // A form filter is kept only if the form control's serialized UI config
                        // lists a chart parameter with the same formula.
                        foreach (var f in config.etcFilters)
                        {
                            var c = db.tbl_Forms.Where(m => m.Id == f.form).FirstOrDefault();
                            Model model = JsonConvert.DeserializeObject<Model>(c.Detail);
                            var control = Tables.GetAllControls(model).ToList().FindControl(f.control);
                            var uiConfigSerialized = control.uiConfigSerialized;
                            var chartParams = JsonConvert.DeserializeAnonymousType(uiConfigSerialized, new { chartParams = new[] { new { chartFormula = "", chartId = 0, chartName = "" } } }).chartParams;

                            if (chartParams.Any(m => m.chartFormula == f.formula))
                                gf.Add(new UsersProperty() { Key = f.formula, Value = f.values, ValuesType = f.valueType });
                        }
                        return new Dictionary<string, object>() { { "Result", gf } };
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return new Dictionary<string, object>() { { e.Message, 0 } };
                }
            });
        }

        /// <summary>
        /// Matches the filter's dimension name against hierarchies only, not series levels. It then
        /// builds the property, applies the filter exception and appends the property to gf.
        /// </summary>
        private static void addRelatedFilterToGlobalFilter(BLL.Process.Filter other, List<UsersProperty> gf, List<HierarchyInfo> hierarchies, EDMs.tbl_Charts cc, bool isOlap = false, string cubeName = "")
        {
            FilterException fex = other.filterException;
            var h = hierarchies.FirstOrDefault(hi => hi.Name.Equals(other.dimensionName));
            if (h != null)
            {
                UsersProperty up;
                if (isOlap)
                {
                    if (!cc.CubeName.Equals(cubeName))
                        return;
                    // Json.NET writes a KeyValuePair as an object with Key (the data source id)
                    // and Value (the hierarchy unique name).
                    var key = JsonConvert.SerializeObject(new KeyValuePair<int, string>(other.datasourceId, h.UniqueName));
                    up = new UsersProperty() { Caption = h.Name, ValuesType = other.variableType, Key = key, Value = other.values };
                }
                else
                    up = new UsersProperty() { Caption = h.Name, ValuesType = other.variableType, Key = h.formula, Value = other.values };
                // With an exception, the property is dropped when any field's UniqueName is not
                // contained in the key after a fixed character is stripped from both. Null fields
                // give a null result, which is not false, so the property is kept. For example,
                // key "[Date].[Year]" with fields [Date].[Year] and [Geo].[City] fails All and is
                // dropped.
                if (fex != null)
                    if (fex.filterException.fields?.All(n => up.Key.Replace("‎", "").Contains(n.UniqueName.Replace("‎", ""))) == false)
                        return;
                gf.Add(up);
            }
        }

        /// <summary>
        /// Loads the combo chart's selected members and fetches each one through getData with
        /// fromCombo set.
        /// </summary>
        private async Task<Dictionary<string, object>> getAllData(ChartDataModel dataModel, string filterUsername, string variableUsername, CancellationToken cancellationToken, ChartInfo chartInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var relations = new DatasourceColumnsInterRelation();
                var mainCombo = JsonConvert.DeserializeAnonymousType(db.tbl_Charts.First(c => c.Id == dataModel.chartId).Detail, new { combo = new Combo(), dataType = "" });
                List<SelectedChart> selectedCharts = mainCombo.combo.selectedChart;
                // Results are stored by member position, so concurrent tasks write separate slots.
                // A member whose getData throws leaves its slot null.
                var AllResult = new Dictionary<string, object>[selectedCharts.Count];

                await Task.WhenAll(selectedCharts.Select((m, idx) =>
                {
                    // This lambda body runs once per member while WhenAll enumerates the Select,
                    // before its Task.Run starts. So these queries on db run one after another.
                    EDMs.tbl_Charts memberChart = db.tbl_Charts.First(c => c.Id == m.Id);
                    var combo = JsonConvert.DeserializeAnonymousType(memberChart.Detail, new { combo = new Combo(), dataType = "" });
                    // A member chart without a data source gets id 0.
                    var cDs = Convert.ToInt32(memberChart.tbl_DataSources.FirstOrDefault()?.Id ?? 0);
                    // A member receives only user-control filters on its own data source or on one
                    // with a relation path to it.
                    var memberFilters = dataModel?.userControlFilter?.Where(u => cDs == u.datasourceId || relations.GetPath(new List<int>() { cDs, u.datasourceId }, null, db).Any()).ToList();
                    // combo-kpi members receive every user-control filter unchanged.
                    if (combo?.dataType.Equals("combo-kpi") == true)
                        memberFilters = dataModel?.userControlFilter;
                    return Task.Run(async () =>
                    {
                        try
                        {
                            Dictionary<string, object> result;
                            result = await getData(new ChartDataModel()
                            {
                                chartId = m.Id,
                                fromCombo = true,
                                ChartInPageId = dataModel?.ChartInPageId ?? -1,
                                filterUsername = filterUsername,
                                variableUsername = variableUsername,
                                userControlFilter = memberFilters,
                                drillDown = dataModel?.drillDown,
                                otherFilters = dataModel?.otherFilters,
                                globalFilters = dataModel?.globalFilters
                            }, cancellationToken);
                            AllResult[idx] = result;
                        }
                        catch (Exception)
                        {
                        }
                    });
                }));

                // Largest series data length among successful results; for example, lengths 3, 5
                // and a failed member give 5. It is null when every member failed.
                int? max = AllResult.Where(m => m != null).Max(m => (int?)((object[])((dynamic)m)["series"]["data"]).Length);
                // chartData is the first result whose length equals max. It is null when there are
                // no successful results, because no length equals a null max.
                return new Dictionary<string, object>()
                {
                    {"errorMessage","" },
                    {"chartData",AllResult.Where(m => m != null && ((object[])((dynamic)m)["series"]["data"]).Length == max).FirstOrDefault() }
                };
            }
        }
    }
}
