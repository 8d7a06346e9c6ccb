/*
 * Serves chart data from a web API controller in three ways: filter-member lists for a chart's
 * hierarchies, a logged record of user-control filter choices, and whole-chart exports.
 * GetMemberOfFilterHierarchy checks view permission, gathers the chart's hierarchies and the
 * user's where-conditions, then asks AnalysisHelper for up to 500 members. The two export actions
 * can be called anonymously and pass three gates in order: the license Api flag, the chart's
 * ExportApi setting and the chart's apiKey. getDataApi instead requires view permission. All
 * export paths end in exportImpl, which builds a header-plus-rows string matrix and renders it as
 * CSV-like text, column JSON or keyed-object JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Utilities;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Web.Services;
using ValidateAntiForgeryTokenAttribute = Web.WebApiConfig.ValidateAntiForgeryTokenAttribute;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetMemberOfFilterHierarchy(string Uniquename, int Id, int ChartInPageId = -1, string query = null)
        {
            var secondUniquename = Uniquename;
            var routeInfo = LogManager.GetRouteInfo(this);
            // Throws instead of returning when the user lacks view rights, so nothing below runs
            // for an unauthorised caller.
            Permissions.HasPermissionForActionWithException(Permissions.ResouceType.Chart, Id, (int)Permissions.PermissionType.View, User.Identity.Name, routeInfo);
            var chartInfo = ChartInfo.GetChartInfo(Id);
            // Only the first data source linked to the chart is used; First throws when the chart
            // has none.
            var dataSourceId = new EDMs.DashboardAppDataEntities().tbl_Charts.Find(Id).tbl_DataSources.First().Id;

            var ds = new BLL.Process.DataSource.DataSourceAddMsOlap(dataSourceId, LogManager.GetRouteInfo(this));

            var orgChartInfo = ChartInfo.GetChartInfo(Id);

            // Rows, series levels and where-filters are merged into one list so that the requested
            // hierarchy can be found in any of them.
            var hierarchies = new List<HierarchyInfo>();
            if (orgChartInfo.Hierarchies != null)
                hierarchies.AddRange(orgChartInfo.Hierarchies);
            if (orgChartInfo.SeriesLevel != null)
                hierarchies.AddRange(orgChartInfo.SeriesLevel);
            if (orgChartInfo.Where != null)
                hierarchies.AddRange(orgChartInfo.Where);

            // Builds the user's filter conditions with empty stacks and lists as the extra inputs;
            // conditions without a key are dropped.
            var userFilters =
                GetTableResult.GetWhereConditionsList(orgChartInfo, User.Identity.Name, new Stack<KeyValue>(),
                        new List<UsersProperty>(), new List<UsersProperty>(), new List<int>()).Where(m => m.Key != null)
                    .ToList();

            var expParam = new List<string[]>();
            // Each MDX condition is produced asynchronously but waited on through Result, one
            // after another; the same expParam list is passed to every call and later to GetMember
            // and the reference filter below.
            var additionalWhere = userFilters.Select(m => m.GetMdxWhereConditionsAsync(expParam)).Select(m => m.Result).ToList();

            var exp = Uniquename;
            var sortby = Uniquename;
            var order = "asc";
            List<AnalysisHelper.DataObjects.Member> result; 
            // For a pure OLAP source without a custom query, the expression and sort stay the raw
            // unique name in ascending order; otherwise the matching hierarchy's formula and sort
            // settings are used, and First throws when no hierarchy's formula equals the requested
            // name.
            if (ds.Type != (int)BLL.Process.DataSource.DataSourceType.Olap || ds.Query != null)
            {
                var dimInfo = hierarchies.First(m => m.formula.Equals(secondUniquename));
                exp = dimInfo.formula;
                // Chooses the sort expression: "NONE" sorts by the formula itself,
                // "CUSTOM_FORMULA" uses sortFormula, and any other key is used as written; for
                // example sortKey "CUSTOM_FORMULA" with sortFormula "X" gives sortby "X".
                sortby = dimInfo.sortKey.Equals("NONE")
                    ? dimInfo.formula
                    : $"{(dimInfo.sortKey.Equals("CUSTOM_FORMULA") ? dimInfo.sortFormula : dimInfo.sortKey)}";
                order = dimInfo.sortOrder;
            }

            // Fetches at most 500 members, narrowed by the optional query text and by the user's
            // where-conditions.
            result =
                (new AnalysisHelper(dataSourceId, User.Identity.Name, LogManager.GetRouteInfo(this))).GetMember(chartInfo.CubeName, exp, 500, query, sortby, order,
                    additionalWhere, expParam);

            // A reference hierarchy is matched when both its original dimension and hierarchy
            // names equal the requested unique name.
            var orgDim = hierarchies.Where(m =>
                m.Refrence && m.OrgDimensionName.Equals(Uniquename) && m.OrgHierarchyName.Equals(secondUniquename)
            ).FirstOrDefault();
            if (orgDim != null)
            {
                // For a reference hierarchy, only members whose unique name equals the last
                // element of some expParam entry are kept.
                result = result.Where(m => expParam.Any(n => n.Last().Equals(m.UNIQUE_NAME))).ToList();
            }
            
            var sessionDim = new List<HierarchyInfo>();
            if (chartInfo.Hierarchies != null)
                sessionDim.AddRange(chartInfo.Hierarchies);
            if (chartInfo.SeriesLevel != null)
                sessionDim.AddRange(chartInfo.SeriesLevel);
            if (chartInfo.Where != null)
                sessionDim.AddRange(chartInfo.Where);
            // The first hierarchy whose OrgFormula equals the requested name supplies OrgRelated
            // for every returned member; with no match, orgRelated is null.
            var dim = sessionDim.Where(m => m.OrgFormula.Equals(secondUniquename)).FirstOrDefault();

            // LEVEL_IS_OFFICIAL is read from each member's nodes dictionary and cast to bool, so a
            // member without that key, or with a non-bool value, makes the whole call throw.
            var members = result.Select(
                                (m) => new FilterHierarchyInfo.Member
                                {
                                    orgRelated = dim?.OrgRelated,
                                    oldformula = m.OLD_FORMULA,
                                    UNIQUE_NAME = m.UNIQUE_NAME,
                                    CAPTION = m.CAPTION,
                                    TreeLevel = m.TreeLevel,
                                    LevelNum = m.LevelNum,
                                    Count = m.Count,
                                    nodeAlign = m.nodeAlign,
                                    isOfficial = (bool)(((IDictionary<String, object>)m.nodes)["LEVEL_IS_OFFICIAL"]),
                            }).ToList();

            return Ok(members);
        }

        /// <summary>
        /// Request body for getDataApi; each filter's numeric type is passed unchanged as the
        /// ValuesType of the resulting UsersProperty.
        /// </summary>
        public class DataApi
        {
            public class ApiFilter
            {
                public string formula { get; set; }
                public List<string> values { get; set; }
                public int type { get; set; }
            }

            public int chart { get; set; }
            public List<ApiFilter> filters { get; set; }
            /// <summary>
            /// When the body omits type, the keyed-object JSON form is produced.
            /// </summary>
            public string type { get; set; } = "json2";
        }

        /// <summary>
        /// Request body for the POST export; a filter's variableType is turned into a numeric
        /// ValuesType code there.
        /// </summary>
        public class ExportModel
        {
            public class FilterInfo
            {
                public string name { get; set; }
                public string variableType { get; set; }
                public List<string> values { get; set; }
            }

            public int id { get; set; }
            public Guid? key { get; set; }
            public string type { get; set; }
            public List<FilterInfo> filters { get; set; }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task logUserControl([FromBody]UserControlFilter data)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (var db = new DashboardAppDataEntities())
            {
                // The menu and chart names are read with null-conditional access, so a missing
                // link leaves them null and the permission check below gets chart id 0.
                var chartInPage = db.tbl_Menu_Chart.Find(data.chartInPageId);
                var menu = chartInPage?.tbl_Menus?.Name;
                var chart = chartInPage?.tbl_Charts?.Name;
                BLL.Security.Permissions.HasPermissionForActionWithException(Permissions.ResouceType.Chart, chartInPage?.tbl_Charts?.Id ?? 0, (int)Permissions.PermissionType.View, User.Identity.Name, routeInfo);
                // The message joins menu, chart and the chosen values as "menu / chart / v1, v2";
                // the JSON detail carries the same data plus the whole request body.
                await LogManager.Instance.Log(this, "Filter", "View", "Ok", menu + " / " + chart + " / " + String.Join(", ", data.values), JsonConvert.SerializeObject(new
                {
                    key = "user control",
                    menu = menu,
                    chart = chart,
                    values = data.values,
                    variable = data,
                }));
            }
        }


        /// <summary>
        /// Anonymous export by chart id and key. Each failed gate returns an HTML notice in a
        /// response with the default OK status rather than an error code.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<HttpResponseMessage> export(int id, Guid? key, string type = null)
        {
            if (!ClientLicenseManager.GetInstance().License.Api)
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                    نسخه‌ای از داشبورد صدف که شما استفاده می‌کنید شامل این امکان نمی‌باشد. لطفا نسخه‌های کامل‌تر برنامه را تهیه کنید.
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };
            }

            var routeInfo = LogManager.GetRouteInfo(this);
            var ChartInfo = BLL.Process.ChartInfo.GetChartInfo(id);
            if (!ChartInfo.ExportApi)
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                        ابتدا باید در تنظیمات نمودار خروجی API را فعال کنید
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };
            }

            // The supplied key must equal the chart's apiKey; a missing key is compared as a null
            // Guid.
            if (!ChartInfo.apiKey.Equals(key))
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                        آدرس وارد شده معتبر نمی‌باشد
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };

            }
            // Filters are always null here, and type is passed explicitly, so leaving it out of
            // the URL gives null rather than exportImpl's "json2" default, and the text output is
            // returned.
            return await exportImpl(ChartInfo, routeInfo,null, type);
        }


        /// <summary>
        /// Same three gates as the GET export, with filters taken from the body.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<HttpResponseMessage> export(ExportModel model)
        {
            if (!ClientLicenseManager.GetInstance().License.Api)
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                    نسخه‌ای از داشبورد صدف که شما استفاده می‌کنید شامل این امکان نمی‌باشد. لطفا نسخه‌های کامل‌تر برنامه را تهیه کنید.
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };
            }

            var routeInfo = LogManager.GetRouteInfo(this);
            var ChartInfo = BLL.Process.ChartInfo.GetChartInfo(model.id);
            if (!ChartInfo.ExportApi)
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                        ابتدا باید در تنظیمات نمودار خروجی API را فعال کنید
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };
            }

            if (!ChartInfo.apiKey.Equals(model.key))
            {
                return new HttpResponseMessage()
                {
                    Content = new StringContent($@"
                                                    <div style='padding:60px; text-align:center;direction:rtl; font-size:20px; font-family: iransans, tahoma,arial;'>
                                                        آدرس وارد شده معتبر نمی‌باشد
                                                    </div>
                                                    ", Encoding.UTF8, "text/html")
                };

            }

            // Keeps only filters with a name and a non-null value list, and pairs each new
            // ExportData with its source filter so that variableType stays available.
            return await exportImpl(ChartInfo, routeInfo, model.filters?.Where(m => m.name.isNotNull()  && m.values != null).Select(m => Tuple.Create(new ExportData { key = m.name, values = m.values }, m)).Where(m => m.isNotNull()).Select(m =>
            {
                // Maps variableType to a ValuesType code: Query 3, Number 4, Calendar 5, DateRange
                // 6, String 7, and any other value 8.
                switch (m.Item2.variableType)
                {
                    case "Query":
                        return Tuple.Create(m.Item1.key, m.Item1.values,3);
                    case "Number":
                        return Tuple.Create(m.Item1.key, m.Item1.values,4);
                    case "Calendar":
                        return Tuple.Create(m.Item1.key, m.Item1.values,5);
                    case "DateRange":
                        // Each date-range value is split on "##" and the parts are flattened, so
                        // ["a##b", "c##d"] becomes ["a", "b", "c", "d"].
                        return Tuple.Create(m.Item1.key, m.Item1.values.Select(v=> v.Split(new [] {"##"}, StringSplitOptions.None)).SelectMany(v=> v).ToList(),6);
                    case "String":
                        return Tuple.Create(m.Item1.key, m.Item1.values,7);
                    default:
                        return Tuple.Create(m.Item1.key, m.Item1.values,8);
                }
            }).Where(m => m.isNotNull()).Where(m => m.Item2.isNotNull()).Where(m=> m.Item2.Any()).Select(m => new UsersProperty()
            {
                Key = m.Item1,
                Value = m.Item2,
                ValuesType = m.Item3
            }).ToList());
        }

        /// <summary>
        /// Unlike the export actions, this one is not anonymous and checks the caller's view
        /// permission on the chart before running.
        /// </summary>
        [HttpPost]
        public async Task<HttpResponseMessage> getDataApi(DataApi model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(Permissions.ResouceType.Chart, model.chart, (int)Permissions.PermissionType.View, User.Identity.Name, routeInfo);
            var ChartInfo = BLL.Process.ChartInfo.GetChartInfo(model.chart);
            // A null filters list is passed on as null; otherwise every filter becomes a
            // UsersProperty without any checks.
            return await exportImpl(ChartInfo, routeInfo, model.filters?.Select((m) =>
            {
                return new UsersProperty()
                {
                    Key = m.formula,
                    Value = m.values,
                    ValuesType = m.type
                };
            }).ToList(), model.type);

        }

        /// <summary>
        /// The type default applies only to callers that omit the argument; an explicit null falls
        /// through to the text output.
        /// </summary>
        private async Task<HttpResponseMessage> exportImpl(ChartInfo ChartInfo, LogManager.RouteInfo routeInfo, List<UsersProperty> filters, string type = "json2")
        {
            var series = JsonConvert.DeserializeObject<ChartDetail>(ChartInfo.Detail);

            // The chart data comes back in an untyped shape and is serialized, then deserialized
            // into ChartResult, to get typed fields.
            var chartData = await AlertController.getChartData(ChartInfo, series, routeInfo, null, filters);
            var chartResult = JsonConvert.DeserializeObject<BLL.Process.Alert.ChartResult>((JsonConvert.SerializeObject(chartData)));
            // A failed chart query is surfaced as an exception carrying the errorMessage from the
            // org payload.
            if (!chartResult.result)
            {
                throw new Exception(chartResult.org["errorMessage"].ToString());
            }

            var matrix = new List<List<string>>();
            if (chartResult.matrix != null)
            {
                // Pivot layout: the header is the dimension names followed by the series labels,
                // for example ["Year"] plus ["Sales", "Cost"] gives ["Year", "Sales", "Cost"].
                var header = chartResult.CurrentDimName.ToList();
                header.AddRange(chartResult.series.labels);
                matrix.Add(header);

                // Row i joins the captions of matrix row i with series.data[i], so captions
                // ["2020"] and data ["10", "5"] give ["2020", "10", "5"].
                for (int i = 0; i < chartResult.matrix.Count; i++)
                {
                    var temp = chartResult.matrix[i].captions.ToList();
                    temp.AddRange(chartResult.series.data[i]);
                    matrix.Add(temp);
                }
            }

            // A non-pivot result replaces any pivot matrix built above; its headers are inserted
            // at position 0 of the result's own list, so the header still ends up first.
            if (chartResult.nonPivotMatrix != null)
            {
                chartResult.nonPivotMatrix.Insert(0, chartResult.headers);
                matrix = chartResult.nonPivotMatrix;
            }
            var sb = new StringBuilder();
            // The text form is built before type is checked, so it exists for every output type.
            matrix.ForEach(r =>
            {
                // Each cell is wrapped in double quotes, inner double quotes become single quotes
                // and a null cell becomes an empty quoted field; for example ab"c is written as
                // "ab'c".
                sb.AppendLine(string.Join(", ", r.Select(m => "\"" + m?.Replace("\"", "'") + "\"")));
            });
            // Column form: the first matrix row becomes header and the remaining rows are returned
            // as plain arrays.
            if (type == "json")
            {
                var header = matrix[0];
                matrix.RemoveAt(0);
                return new HttpResponseMessage
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new
                    {
                        header,
                        data = matrix
                    }), Encoding.UTF8, "application/json")
                };
            }
            // Keyed form: each row becomes a JSON object whose property names come from the header
            // row by position.
            if (type == "json2")
            {
                var header = matrix[0];
                matrix.RemoveAt(0);
                var body = matrix.Select(m =>
                {
                    var obj = new JObject();
                    // The Select is forced by ToList only for its side effect of adding
                    // properties; JObject.Add throws when two header names are the same.
                    m.Select((x, i) =>
                    {
                        obj.Add(header[i], x);
                        return "";
                    }).ToList();
                    return obj;
                }).ToList();
                return new HttpResponseMessage
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new
                    {
                        header,
                        data = body
                    }), Encoding.UTF8, "application/json")
                };
            }

            // Any other type value, null included, returns the quoted comma-separated lines as
            // UTF-8 plain text.
            return new HttpResponseMessage()
            {
                Content = new StringContent(sb.ToString(), System.Text.Encoding.UTF8, "text/plain")
            };
        }

    }
}
