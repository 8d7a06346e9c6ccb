/*
 * Evaluates chart alerts and sends their results. getChartData loads a chart's rows as the chart
 * owner, filling in default values from the dynamic filters on the chart's page. getNames maps
 * each series label to a display name and format settings. checkSingleAlert tests the alert's
 * rules row by row through checkAlertIndex, groups the matching rows by recipient, and passes each
 * group to an SMS or email action, with last-refresh times from getDatasources. Check is the
 * scheduled entry point and runs one stored alert by id; preview runs an alert posted from the
 * editor against current data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq.Expressions;
using BLL.Log;
using EDMs;
using BLL.Security;
using BLL.Process;
using BLL.Process.Alert;
using BLL.ApplicationLicense;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.api
{
    /// <summary>
    /// Alert endpoints plus the helpers they share; checkSingleAlert and checkAlertIndex run per
    /// request and keep no state between calls.
    /// </summary>
    public class AlertController : ApiController
    {
        /// <summary>
        /// One entry per series label: name is the display name from the chart detail (null if
        /// none), label is the series label itself, and props carries the formatting used when
        /// values are rendered.
        /// </summary>
        public class NameResult
        {
            public string name { get; set; }
            public string label { get; set; }
            public SeriesSettings props { get; set; }
        }
        /// <summary>
        /// Request body of preview: id is the chart id, alert is the unsaved alert definition to
        /// evaluate, and isPreview is passed through to the send action and suppresses in-app
        /// notifications.
        /// </summary>
        public class PreviewModel
        {
            public bool isPreview { get; set; }
            public int id { get; set; }
            public AlertInfo alert { get; set; }
        }
        /// <summary>
        /// Returns null when the chart detail has no chartProp section. When filters is null,
        /// default values of the page's dynamic filters are turned into userControlFilter entries;
        /// otherwise the caller's filters go to getData unchanged and no page defaults are added.
        /// Data is always read with the chart owner's username for variables, capped at the export
        /// row limit.
        /// </summary>
        public static async Task<ChartResult> getChartData(ChartInfo ChartInfo, ChartDetail chartDetail, LogManager.RouteInfo routeInfo, string Username, List<UsersProperty> filters = null)
        {

            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Raised to the maximum so that large chart details and data results are not rejected
            // by the serializer's length limit.
            serializer.MaxJsonLength = int.MaxValue;

            var chart = db.tbl_Charts.Find(ChartInfo.Id);
            // Calls without a username skip the view check; Check allows that only for local
            // scheduled calls.
            if (!String.IsNullOrEmpty(Username))
            {
                BLL.Security.Permissions.HasPermissionForActionWithException(
                    Permissions.securityObjectType.Chart, ChartInfo.Id, Permissions.ActionType.View, Username, routeInfo);
            }


            dynamic detail = serializer.DeserializeObject(ChartInfo.Detail);

            // A chart with no chartProp section has nothing to evaluate, so null is returned
            // before any filters or data are loaded.
            if (detail.ContainsKey("chartProp") == false)
            {
                return null;
            }
            // The chart's last menu link decides which page's filters apply; a chart on no page
            // gets no filter defaults.
            var menuInPageId = chart.tbl_Menu_Chart.LastOrDefault();
            // Only non-custom dynamic-filter charts on that page are used; links whose chart is
            // null are dropped by the null-conditional checks.
            var filtersChart = menuInPageId == null ? new List<EDMs.tbl_Charts>() : menuInPageId.tbl_Menus.tbl_Menu_Chart.
                  Where(n => n.tbl_Charts?.Type == (int)Permissions.securityObjectType.DynamicFilter && ((n.tbl_Charts?.IsCustom) ?? false) == false).
                  Select(n => n.tbl_Charts).ToList();

            // The same name is built for every call on this chart and passed to getData as the
            // filter username.
            string filterUsername = "sms" + ChartInfo.Id;
            var userControlFilter = new List<BLL.Process.UserControlFilter>();
            // Page filter defaults are used only when the caller supplied no global filters.
            if (filters == null) { 
                foreach (var m in filtersChart)
                {
                    dynamic filterDetail = serializer.DeserializeObject(m.Detail);
                    try
                    {
                        // The dynamic chartProp.info dictionary is serialized and read back to get
                        // a typed UserControlProperties.
                        BLL.Process.UserControlProperties info = serializer.Deserialize<BLL.Process.UserControlProperties>(serializer.Serialize(filterDetail["chartProp"]["info"]));


                        var datasourceId = int.Parse(filterDetail["datasourceId"].ToString());
                        var dimensionName = filterDetail["dimensions"][0]["Name"];
                        var dimensionFormula = filterDetail["dimensions"][0]["formula"];

                        // Only filters whose variableId is -1 contribute a default; all others are
                        // skipped.
                        if (info.variableId == -1)
                        {
                            // A missing default type is derived from the default function: a
                            // function of "NONE" gives type "NONE", and any other value gives
                            // "function".
                            if (String.IsNullOrEmpty(info.variableDefaultType))
                            {
                                if (info.variableDefaultFunction.Equals("NONE"))
                                {
                                    info.variableDefaultType = "NONE";
                                }
                                else
                                {
                                    info.variableDefaultType = "function";
                                }
                            }

                            // For function defaults, the six function settings are packed into
                            // values in a fixed order, with the function first, then the date
                            // format, then the two unit-ago values and their two offsets.
                            if (info.variableDefaultType.Equals("function"))
                            {
                                info.variableDefault = new UserControlProperties.DefaultValue();

                                info.variableDefault.type = (int)BLL.Process.DataProvider.TableForm.TableFormParameters.FilterDefaultValueFrom.FromFunction;

                                info.variableDefault.values = new List<string>() { info.variableDefaultFunction, info.functionDateFormat, info.functionUnitAgo, info.functionUnitAgoTwo, info.functionUnitAgoOffset, info.functionUnitAgoTwoOffset };
                            }

                            BLL.Process.DataProvider.TableForm.Condition orgFunctionCondition = null;

                            // A function default is evaluated now; the second entry of each
                            // resulting condition parameter becomes the filter's defaultValue.
                            if (info.variableDefault.type == (int)BLL.Process.DataProvider.TableForm.TableFormParameters.FilterDefaultValueFrom.FromFunction)
                            {
                                var row = new UsersProperty()
                                {
                                    Key = dimensionFormula,
                                    Value = info.variableDefault.values
                                };
                                orgFunctionCondition = await GlobalVariable.GetValueFromFunction(row, "", "");
                            }

                            // Deduplication key is the datasource id joined with the dimension
                            // name, so datasource 12 with dimension "City" gives "12City" and a
                            // later filter on the same column is skipped. Filters of type
                            // "kpi-change" are never added.
                            if (!userControlFilter.Any(n => (n.datasourceId + n.dimensionName).Equals(datasourceId + dimensionName)) && info.type != "kpi-change")
                            {
                                userControlFilter.Add(new BLL.Process.UserControlFilter()
                                {
                                    chartInPageId = m.tbl_Menu_Chart.FirstOrDefault().Id,
                                    values = info.variableDefault.values,
                                    dimensionName = dimensionName,
                                    id = info.variableId,
                                    defaultValue = orgFunctionCondition?.Parameters.Select(p => p[1]).ToList(),
                                    datasourceId = datasourceId,
                                    variableType = info.variableDefault.type
                                });

                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A filter whose detail cannot be read is logged and skipped, so the
                        // remaining filters still apply.
                        BLL.Process.Debugger.LogException(ex);
                    }
                }
            }
            // The chart owner must exist, because the owner's username is used for variables in
            // getData; otherwise a user error is thrown.
            security_Users user = db.security_Users.Find(chart.UserId);
            if (user == null)
            {
                throw new UserErrorException("مالک (Owner) نمودار به درستی مشخص نشده است");
            }
            string variableUsername = user.Username;

            // The row limit comes from the export setting, so alerts see at most as many rows as
            // an export would.
            int rowCount = BLL.Process.GeneralSetting.GetInstance(false).exportDataMaxRow;
            var result = await new ChartDataController().getData(new ChartDataModel() { chartId = ChartInfo.Id, filterUsername = filterUsername, variableUsername = variableUsername, userControlFilter = userControlFilter, globalFilters = filters, rowCount = rowCount });

            // The result is serialized with JavaScriptSerializer and read back with Json.NET into
            // a typed ChartResult; org keeps the raw result so checkSingleAlert can rewrite it
            // when building an attached file.
            var json = serializer.Serialize(result);
            ChartResult res = JsonConvert.DeserializeObject<ChartResult>(json);
            // A failed fetch is logged with its full JSON, but the result is still returned to the
            // caller.
            if (!res.result)
            {
                BLL.Process.Debugger.LogException(new Exception($"get data = {json}"));
            }
            res.org = result;
            return res;
        }


        /// <summary>
        /// Produces one NameResult per series label, in label order, so its order matches the
        /// columns of series.data.
        /// </summary>
        private List<NameResult> getNames(ChartResult chartData, string detail)
        {
            // The anonymous template fixes the shape that is read; missing parts come back null,
            // and the null-conditional chains below then yield null instead of throwing.
            var chartTypeInfo = JsonConvert.DeserializeAnonymousType(detail, new
            {
                chartType = new { isCustom = false, id = 0 },
                chartProp = new
                {
                    series = new JObject { },
                }
            });
            // props follows one rule: for a non-custom chart whose type id is 4, only formatString
            // is set, taken from formatStringCustom when formatString is "custom". Any other chart
            // deserializes its whole series entry into SeriesSettings.
            return chartData.series.labels.Select(m =>
            {
                return new NameResult()
                {
                    name = chartTypeInfo?.chartProp?.series?[m]?["name"]?.Value<string>(),
                    label = m,
                    props = !((chartTypeInfo?.chartType?.isCustom ?? false) || ((chartTypeInfo?.chartType?.id ?? 0) == 4) == false) ?
                    new SeriesSettings()
                    {
                        formatString = (chartTypeInfo?.chartProp?.series?[m]?["font"]?["formatString"]?.ToString()?.Equals("custom") ?? false) ? chartTypeInfo?.chartProp?.series?[m]?["font"]?["formatStringCustom"]?.ToString() : chartTypeInfo?.chartProp?.series?[m]?["font"]?["formatString"]?.ToString()
                    } :
                    JsonConvert.DeserializeObject<SeriesSettings>(JsonConvert.SerializeObject(chartTypeInfo?.chartProp?.series?[m]))
                };
            }).ToList();
        }
        /// <summary>
        /// Returns a failed Result when no rule holds or when no series is selected. Otherwise it
        /// builds the matching rows, splits them into parts by contact type, runs the SMS or email
        /// action once per part, and collects the messages. Datasource refresh times go into every
        /// message.
        /// </summary>
        private Result checkSingleAlert(int chartId, AlertInfo alertJs, ChartResult chartData, List<NameResult> names, bool isPreview)
        {
            // Used whenever the alert defines no format of its own.
            string defaultFormat = "[@{k} :: ][,][@{m}:@{n}]";
            bool isSendAlert = false;
            String format = (string.IsNullOrEmpty(alertJs.format)) ? defaultFormat : alertJs.format;
            var selectedSeries = new List<string>();
            selectedSeries = alertJs.selectedSeries;
            var rules = alertJs.rules;
            var index = new List<int>();

            // Conditions inside one rule are combined with AND by intersecting their matching row
            // indexes, while rules are combined with OR through isSendAlert. The rows of all rules
            // are merged into index. For example, conditions matching rows {0,2,5} and {2,5,7}
            // give rows {2,5} for that rule.
            foreach (var rule in rules)
            {
                bool target = true;
                // A rule without ifRow ends the loop, so this rule and all later rules are not
                // evaluated.
                if (rule.ifRow == null)
                {
                    break;
                }
                var list = new List<List<int>>();
                foreach (var item in rule.ifRow)
                {
                    Debugger.LogString("### checkAlertIndex ", JsonConvert.SerializeObject(new
                    {
                        item,
                        d = chartData.series.data,
                        l = chartData.series.labels
                    }));
                    var matchedRows = checkAlertIndex(item, chartData.series.data, chartData.series.labels);
                    // A condition that matches no row, or cannot be evaluated (null), makes the
                    // whole rule false and skips its remaining conditions.
                    if (matchedRows == null || matchedRows.Count == 0)
                    {
                        target = false;
                        break;
                    }
                    if (matchedRows != null)
                    {
                        list.Add(matchedRows);
                    }
                }
                var res = new List<int>();
                if (list.Count > 0)
                {
                    // Pairwise Intersect across all condition lists leaves only rows that satisfy
                    // every condition that was checked.
                    res = list.Aggregate((previousList, nextList) => previousList.Intersect(nextList).ToList());
                }
                if (res.Count > 0)
                {
                    index.AddRange(res);
                }
                // A rule with an empty ifRow keeps target true, so it alone lets the alert send.
                isSendAlert |= target;
            }
            // When no rule holds, the failure message lists the applied filters as key=values, and
            // the chart data is returned in extraInfo for inspection.
            if (!isSendAlert)
            {
                var filterTexts = chartData.FinalWhereList?.Select(m => $"{m.Key}={string.Join(", ", m.Value)}").ToList();

                return new Result
                {
                    result = false,
                    errorMessage = "هیچ شرط درستی در نمودار پیدا نشد. فیلترهای اعمال شده " + string.Join(", \n", filterTexts == null ? new List<string>() { } : filterTexts),
                    extraInfo = chartData
                };
            }

            // At least one series must be selected, because only selected series are sent.
            if (selectedSeries == null)
            {
                return new Result
                {
                    result = false,
                    errorMessage = "حداقل یک شاخص را انتخاب کنید",
                };
            }

            // A row matched by several rules is sent only once.
            index = index.Distinct().ToList();

            // Each row keeps its matrix captions as Name and only the values of the selected
            // series as Data. Labels and props are filtered the same way from names, so they stay
            // aligned with Data, since names follows the label order.
            var resultRows = index.Select(m =>
            {
                var row = new AlertResultRow()
                {
                    Name = chartData.matrix[m].captions,
                    Data = chartData.series.data[m].Where((n, i) => selectedSeries.Contains(chartData.series.labels[i])).Select(n => n == null ? null : n.ToString()).ToList()
                };
                row.Labels = names.Where(n => selectedSeries.Contains(n.label)).Select(n => n.name ?? n.label).ToList();
                row.props = names.Where(n => selectedSeries.Contains(n.label)).Select(n => n.props).ToList();
                return row;
            }).ToList();

            IAction action = null;
            // Any type other than "sms" is treated as email.
            switch (alertJs.type)
            {
                case "sms":
                    action = new SendSms();
                    break;
                case "email":
                    action = new SendEmail();
                    break;
                default:
                    action = new SendEmail();
                    break;
            }

            // isPartition is fixed to true, so the refresh times of the datasources are always
            // gathered.
            bool isPartition = true;
            var lastRefresh = new List<string>();
            // Creates an empty list typed with the anonymous date/time/name shape, so the Select
            // below can be assigned to it.
            var partitions = new[] { new { date = "", time = "", name = "" } }.ToList();
            partitions.Clear();

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                if (isPartition)
                {
                    PersianCalendar pc = new PersianCalendar();
                    // Each datasource's last refresh is shown as a Persian calendar date plus
                    // time, using the current time when no refresh is recorded. Distinct merges
                    // datasources with identical name, date and time.
                    partitions = getDatasources(chartId).Select(m =>
                    {
                        var ds = db.tbl_DataSources.Find(m);
                        var date = string.Format("{0:00}/{1:00}/{2:00}", pc.GetYear(ds.LastRefresh??DateTime.Now), pc.GetMonth(ds.LastRefresh ?? DateTime.Now), pc.GetDayOfMonth(ds.LastRefresh ?? DateTime.Now));
                        var time = string.Format("{0:HH:mm:ss}", (ds.LastRefresh ?? DateTime.Now));
                        return new { date, time, name = ds.Name };


                    }).Distinct().ToList();
                    lastRefresh = partitions.Select(m => $"{m.name} {m.date} {m.time}").ToList();
                }


                var chart = db.tbl_Charts.Find(chartId);
                var lastVersion = chart.tbl_Menu_Chart.LastOrDefault();
                // Default part: all rows and no recipients. It is kept when contactType is none of
                // "role", "mobilelist" or "datasource".
                var parts = new[]{new
                {
                    users=new List<security_Users>(),
                    resultRowsPart = resultRows
                }
                }.ToList();
                var routeInfo = LogManager.GetRouteInfo(this);
                #region send sms or email


                // Role contacts: members of the selected roles, deduplicated, receive all rows in
                // one part.
                if (alertJs.contactType.Equals("role"))
                {
                    List<security_Users> users = db.security_Roles.ToList().Where(m => alertJs?.roles?.Contains(m.Id) ?? false).SelectMany(m => m.security_Users).Distinct().ToList();
                    parts = new[]{new
                    {

                        users=users,
                        resultRowsPart = resultRows
                    }
                    }.ToList();
                }

                // For a mobile list, every result row becomes its own part. The recipient is read
                // from the row's caption at the first configured mobile column and used as both
                // the mobile number and the email address. This mode requires the license feature.
                if (alertJs.contactType.Equals("mobilelist"))
                {
                    if (!ClientLicenseManager.GetInstance(false).License.SmsChartDatePartition)
                    {
                        return new Result()
                        {
                            result = false,
                            errorMessage = "ماژول ارسال هشدار براساس داده‌های نمودار باید به برنامه اضافه شود"
                        };
                    }
                    // Column positions are found by name in CurrentDimName; only the first
                    // position is used below.
                    var dimIndex = alertJs.chartMobileColumn.Select(m =>
                    {
                        return chartData.CurrentDimName.IndexOf(m);

                    }).ToList();
                    parts = resultRows.Select(m =>
                    {
                        var number = m.Name[dimIndex.First()];
                        return new
                        {
                            users = new List<security_Users>() { new security_Users { Mobile = number, Email = number } },
                            resultRowsPart = new List<AlertResultRow>() { m }
                        };
                    }).ToList();
                }

                // Datasource contacts map users to dimension caption values. This mode is also
                // gated by the same license feature.
                if (alertJs.contactType.Equals("datasource"))
                {
                    if (!ClientLicenseManager.GetInstance(false).License.SmsChartDatePartition)
                    {
                        return new Result()
                        {
                            result = false,
                            errorMessage = "ماژول ارسال هشدار براساس داده‌های نمودار باید به برنامه اضافه شود"
                        };
                    }
                    // The async contact lookup runs on the thread pool and is waited on, because
                    // this method is synchronous.
                    var res = Task.Run(() => AlertUtils.GetContacts(alertJs, User.Identity.Name, chartData.matrix, routeInfo, chartData.CurrentDimName));
                    res.Wait();
                    var contacts = res.Result;


                    // Positions of the caption columns whose values are compared with each
                    // contact's captions.
                    var dimIndex = alertJs.chartCaptionsColumn.Select(m => chartData.CurrentDimName.IndexOf(m)).ToList();


                    // Every contact's captions are sorted and joined into a key, and each user's
                    // keys are sorted and joined again. Users with the same set of keys share one
                    // part. For example, users A and B both linked to "Tehran" and "Shiraz" get
                    // "Shiraz, Tehran" and one message, while C linked only to "Tehran" gets a
                    // separate part.
                    parts = contacts.Select(m =>
                    {
                        var sortedCaptions = m.captions.ToList();
                        sortedCaptions.Sort();
                        var dimInfoString = string.Join(", ", sortedCaptions);
                        return new { m.dimInfo, m.users, dimInfoString, m.captions };
                    }).Select(m => m.users.Select(x => new
                    {
                        user = x,
                        m.dimInfo,
                        m.dimInfoString,
                        m.captions
                    }).ToList()).SelectMany(m => m).GroupBy(m => m.user).Select(m =>
                    {
                        var dimStrings = m.Select(x => x.dimInfoString).ToList();
                        dimStrings.Sort();
                        return new
                        {
                            user = m.Key,
                            dimInfo = m.Select(x => x.dimInfo),
                            org = m,
                            dimStr = string.Join(", ", dimStrings)
                        };
                    }).GroupBy(m => m.dimStr).ToList().Select(m =>
                    {
                        var users = m.Select(x => x.user).ToList();
                        var dims = m.SelectMany(x => x.org);

                        // A row belongs to the part when its captions at the chosen columns equal
                        // one contact's captions in the same order; this comparison uses the
                        // unsorted captions.
                        var filteredRows = resultRows.Where(row =>
                        {
                            List<string> captions = dimIndex.Select(i => row.Name[i]).ToList();
                            var findDim = dims.Any(dim => captions.SequenceEqual(dim.captions));
                            return findDim;
                        }).ToList();
                        return new
                        {
                            users,
                            resultRowsPart = filteredRows
                        };

                    }).ToList();
                }
                #endregion

                // Each where-list entry is turned into text by string concatenation for the
                // message body.
                var filterList = chartData.FinalWhereList.Select(m => m + "").ToList();
                var messages = new List<AlertResultModel>();
                // Each part makes one action call, and the returned message records the usernames
                // of that part's recipients.
                parts.ForEach(part =>
                {
                    // For email with sendDataAsFile, an Excel file is built from only this part's
                    // rows. series and matrix in the shared chartData.org are replaced before
                    // getFile, so each part overwrites what the previous part wrote.
                    if (action is BLL.Process.Alert.SendEmail)
                    {

                        var name = BLL.Process.ExcelHelper.getName(chart.Name);
                        byte[] file = null;
                        if (alertJs.sendDataAsFile)
                        {
                            var captionsInPart = part.resultRowsPart.Select(n => n.Name).ToList();
                            // Matrix rows are matched to the part's rows by caption equality, and
                            // their positions select the corresponding rows of series.data.
                            var rowsInPart = chartData.matrix.Select((m, i) => new
                            {
                                m,
                                i,
                                result = captionsInPart.Any(p => p.SequenceEqual(m.captions))
                            }).Where(m => m.result).ToList();
                            BLL.Process.Alert.ChartResult.SeriesInfoResult sendData = new BLL.Process.Alert.ChartResult.SeriesInfoResult()
                            {
                                data = chartData.series.data.Where((m, i) => rowsInPart.Any(r => r.i == i)).ToList(),
                                labels = chartData.series.labels.ToList()
                            };
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            serializer.MaxJsonLength = int.MaxValue;

                            ((Dictionary<string, object>)chartData.org).Remove("series");
                            ((Dictionary<string, object>)chartData.org).Remove("matrix");
                            ((Dictionary<string, object>)chartData.org).Add("series", serializer.DeserializeObject(JsonConvert.SerializeObject(sendData)));
                            ((Dictionary<string, object>)chartData.org).Add("matrix", serializer.DeserializeObject(JsonConvert.SerializeObject(rowsInPart.Select(m => m.m).ToList())));
                            file = BLL.Process.ExcelHelper.getFile((Dictionary<string, object>)chartData.org, name);
                            ((BLL.Process.Alert.SendEmail)action).setData(file);
                        }
                    }
                    var item = action.Act(alertJs, part.resultRowsPart, chart, format, filterList, lastRefresh, isPreview, part.users, routeInfo);
                    item.users = part.users.Select(m => m.Username).ToList();
                    messages.Add(item);
                });

                // In-app notifications go to all members of the selected roles, only outside
                // preview; the payload carries the formatted texts, the rows, the refresh
                // partitions and the format.
                if (alertJs.roles != null && !isPreview)
                {
                    var userIds = db.security_Users.Where(u => u.security_Roles.Any(role => alertJs.roles.Contains(role.Id))).Select(u => u.Id).Distinct().ToList();
                    db.SaveChanges();
                    NotificationManager.notifyChartAlert(userIds, alertJs.title, chart.Id, lastVersion?.MenuId ?? 0, JsonConvert.SerializeObject(new
                    {
                        texts = resultRows.Select(m => m.ToString(format)).ToList(),
                        resultRows,
                        partitions,
                        format,
                        isPartition
                    }));
                }
                return
                    new Result
                    {
                        result = true,
                        messages = messages
                    };
            }
        }
        /// <summary>
        /// Anonymous access is allowed so the scheduled call can run. The method requires the alert
        /// license, re-saves the schedule on every call, fetches the chart data, and evaluates only
        /// the stored alert whose id equals alertId.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<IHttpActionResult> Check(int chartId, int alertId)
        {
            if (!ClientLicenseManager.GetInstance(false).License.Alert)
            {
                throw new UserErrorException("نسخه‌ای از داشبورد صدف که شما استفاده می‌کنید شامل این امکان نمی‌باشد. لطفا نسخه‌های کامل‌تر برنامه را تهیه کنید.");
            }

            var routeInfo = LogManager.GetRouteInfo(this);
            // Anonymous only for the schedule's own call from the local machine (as authenticationAlert);
            // a signed-in caller needs the view right on the chart (getChartData).
            if (string.IsNullOrEmpty(User.Identity.Name) && routeInfo.ip != "127.0.0.1")
                throw new UserErrorException("اجرای بررسی هشدار از جایی غیر از سیستم لوکال");
            string defaultFormat = "[@{k} :: ][,][@{m}:@{n}]";
            ChartInfo ChartInfo = ChartInfo.GetChartInfo(chartId);
            // The link the schedule will call is built from the current request, and the local
            // curl executable is given to SaveSchedule so the schedule can call back into this
            // action.
            string url = DatasourcesController.getPreLink(ActionContext.Request.RequestUri, "alert/check", "alert/check");
            var curl = System.Web.HttpContext.Current.Server.MapPath("~/curl/curl.exe");
            AlertManager.SaveSchedule(ChartInfo.Id, ChartInfo.Detail, curl, url);

            var chartDetail = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartDetail>(ChartInfo.Detail);
            var chartData = await getChartData(ChartInfo, chartDetail, routeInfo, User.Identity.Name);


            var names = getNames(chartData, ChartInfo.Detail);
            var file = BLL.Process.ExcelHelper.getName(ChartInfo.Title);
            BLL.Process.ExcelHelper.getFile(JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(chartData)), file);
            bool isSendAlert = false;
            var dataSourceIds = new List<AlertRow>();
            var retList = new List<Result>();
            // Only alerts with a positive id, non-null rules and an id equal to alertId are
            // evaluated, so a chart with several alerts checks one per call.
            foreach (var m in chartDetail?.chartProp?.alerts)
            {
                if (m.Id > 0 && m.rules != null && alertId == m.Id)
                {
                    var ret = checkSingleAlert(ChartInfo.Id, m, chartData, names, false);
                    retList.Add(ret);

                }
            }
            return Ok(new
            {
                chartId = chartId,
                alertId = alertId,
                ret = isSendAlert,
                retList = retList,
                msg = string.Join("\n", dataSourceIds.Select(m => m.ToString(defaultFormat)).ToList())
            });
        }

        /// <summary>
        /// Requires the edit right on the chart and an anti-forgery token. It evaluates the posted,
        /// possibly unsaved alert against current data as the signed-in user, and wraps any
        /// exception in a UserErrorException.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<IHttpActionResult> preview(PreviewModel model)
        {
            try
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                BLL.Security.Permissions.HasPermissionForActionWithException(Permissions.securityObjectType.Chart, model.id, Permissions.ActionType.Edit, User.Identity.Name, routeInfo);

                ChartInfo ChartInfo = ChartInfo.GetChartInfo(model.id);

                var chartDetail = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartDetail>(ChartInfo.Detail);
                var chartData = await getChartData(ChartInfo, chartDetail, routeInfo, User.Identity.Name);
                Debugger.LogString(chartData);
                var names = getNames(chartData, ChartInfo.Detail);

                var alert = model.alert;
                var message = checkSingleAlert(model.id, alert, chartData, names, model.isPreview);

                return Ok(message);
            }
            catch (Exception ex)
            {
                throw new BLL.Process.UserErrorException(ex);
            }

        }
        /// <summary>
        /// Returns the indexes of the rows that satisfy one condition. Null is returned when data
        /// or labels are null, when the first field or the selected second column is missing, or
        /// when a row is shorter than the first field's position; callers treat null like no match.
        /// An empty list means the condition was evaluated and no row matched.
        /// </summary>
        private List<int> checkAlertIndex(AlertIfRow condition, List<List<string>> data, List<string> labels)
        {
            if (data == null || labels == null)
            {
                return null;
            }
            var firstIndex = labels.IndexOf(condition.firstField);

            if (firstIndex == -1)
            {
                return null;
            }


            var list = new List<int>();
            for (int i = 0; i < data.Count; i++)
            {
                var m = data[i];
                if (m.Count <= firstIndex)
                {
                    return null;
                }

                // An empty or null cell counts as "0", so blank values compare as zero numerically
                // and as "0" in text.
                string fStr = m[firstIndex]?.ToString();
                if (string.IsNullOrEmpty(fStr))
                {
                    fStr = "0";
                }
                double firstNumber = 0.0;
                // The first value is parsed with the invariant culture; if it is not a number,
                // operands 1 to 6 compare strings instead of numbers.
                var firstIsNumber = double.TryParse(fStr, NumberStyles.Any, CultureInfo.InvariantCulture, out firstNumber);


                double secondNumber = 0.0;
                string s = condition.secondFieldInput;

                // A typed input is compared as entered; otherwise the second value is read from
                // another column of the same row.
                if (condition.secondFieldIsText)
                {
                    // A typed input is parsed with the current culture and becomes 0 when it is
                    // not numeric; s keeps the raw text for string comparisons.
                    double.TryParse(condition.secondFieldInput, out secondNumber);
                }
                else
                {
                    int index = labels.IndexOf(condition.secondFieldSelect);
                    if (index == -1)
                    {
                        return null;
                    }
                    string secondStr = m[index]?.ToString();

                    if (string.IsNullOrEmpty(secondStr))
                    {
                        secondStr = "0";
                    }

                    // Column values use the invariant culture like the first field, and s is
                    // replaced by the cell text so that string comparisons use it.
                    double.TryParse(secondStr, NumberStyles.Any, CultureInfo.InvariantCulture, out secondNumber);
                    s = secondStr;
                }
               
                // Operands 1 to 6 are equal, not equal, greater, greater or equal, less, and less
                // or equal; 7 and 8 are contains and not contains. Any other operand matches no
                // row.
                bool res = false;
                switch (condition.operand)
                {
                    // Example: the first value "12.5" with input "10" under operand 3 is numeric,
                    // 12.5 > 10, so the row matches. The first value "abc" with input "abd" is
                    // compared as strings and does not match.
                    case 1:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) == 0);
                            }
                            else
                            {
                                res = (firstNumber == secondNumber);
                            }
                            break;
                        }

                    case 2:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) != 0);
                            }
                            else
                            {
                                res = (firstNumber != secondNumber);
                            }
                            break;
                        }

                    case 3:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) > 0);
                            }
                            else
                            {
                                res = (firstNumber > secondNumber);
                            }
                            break;
                        }
                    case 4:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) >= 0);
                            }
                            else
                            {
                                res = (firstNumber >= secondNumber);
                            }
                            break;
                        }

                    case 5:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) < 0);
                            }
                            else
                            {
                                res = (firstNumber < secondNumber);
                            }
                            break;
                        }
                    case 6:
                        {
                            if (!firstIsNumber)
                            {
                                res = (string.Compare(fStr, s) <= 0);
                            }
                            else
                            {
                                res = (firstNumber <= secondNumber);
                            }
                            break;
                        }
                    // Contains and not-contains always use the raw text, even when both values are
                    // numeric.
                    case 7:
                        {
                            res = fStr.Contains(s);
                            break;
                        }
                    case 8:
                        {
                            res = (!fStr.Contains(s));
                            break;
                        }
                }
                if (res)
                {
                    list.Add(i);
                }
            }

            return list;
        }



        /// <summary>
        /// Returns the distinct datasource ids a chart reads. A chart of data type "combo-kpi" is
        /// resolved recursively through its selected charts; any other chart is resolved by
        /// scanning its hierarchy formulas for [idN] references.
        /// </summary>
        public List<int> getDatasources(int chartId)
        {
            ChartInfo ChartInfo = ChartInfo.GetChartInfo(chartId);
            var detail = JsonConvert.DeserializeAnonymousType(ChartInfo.Detail, new
            {
                combo = new BLL.Process.DataProvider.Combo(),
                dataType = ""
            });

            // A combo KPI has no formulas of its own, so its sources are the union of the sources
            // of its member charts.
            if ("combo-kpi".Equals(detail?.dataType))
            {
                var list = detail?.combo?.selectedChart;
                var AllDatasources = new List<int>();
                if (list != null)
                {
                    foreach (var m in list)
                    {
                        var sources = getDatasources(m.Id);
                        if (sources != null)
                        {

                            AllDatasources.AddRange(sources);
                        }
                    }
                }
                return AllDatasources.Distinct().ToList();
            }
            else
            {
                var list = ChartInfo.GetAllHierarchyInfo();
                var AllDatasources = new List<int>();
                if (list != null)
                {
                    list.ForEach(m =>
                    {
                        // Quoted literals are blanked first, with doubled quotes turned into
                        // spaces and then '...' segments removed, so ids that appear only inside
                        // text literals are not counted.
                        var formulaWithoutStrings = Regex.Replace(m.formula.Replace("''", " "), "'[^']+'", " ");


                        // Captures the digits after "[id"; for example "[id7].[Sales] +
                        // '[id9].[x]'" yields only 7 once the literal is removed.
                        var sources = Regex.Matches(formulaWithoutStrings, @"\[id(\d+)\].\[?[^\]]*\]?").Cast<Match>().Select(match => int.Parse(match.Groups[1].Value)).ToList();
                        if (sources != null)
                        {
                            AllDatasources.AddRange(sources);
                        }

                    });
                }

                return AllDatasources.Distinct().ToList();
            }
        }
    }
}
