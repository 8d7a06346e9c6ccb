/*
 * Serves map data over Web API: getSymbols turns a map viewport and zoom level into a
 * grid-aggregated chart query, while the other actions store, list, rename and delete map files in
 * tbl_MapData. getSymbols builds bounding-box filters and cell-snapping hierarchies. It switches
 * to computed columns when the data source is tabular, then hands the rewritten ChartDataModel to
 * ChartDataController.getData. Each storage action checks a functional permission before opening a
 * DashboardAppDataEntities context; Upload takes the map text from the first file of a multipart
 * request.
 */
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using WebGrease.Css.Ast;

namespace Web.api
{

    public class MapController : ApiController
    {
        /// <summary>
        /// Groups points into grid cells sized by the zoom level and returns per-cell averaged
        /// coordinates from the chart pipeline. The incoming dataModel is changed in place
        /// (filters, chartId, ChartInfo) before it is passed on.
        /// </summary>
        [HttpPost]
        public async Task<Dictionary<string, object>> getSymbols([FromBody] ChartDataModel dataModel, CancellationToken cancellationToken)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            using (var db = new DashboardAppDataEntities())
            {

                // With chartId -1 the caller must already supply ChartInfo. Otherwise ChartInfo is
                // rebuilt from the stored chart and its first data source, using 0 when the chart
                // has none.
                if (dataModel.chartId != -1)
                {
                    var chart = db.tbl_Charts.FirstOrDefault(m => m.Id == dataModel.chartId);

                    int datasourceId = (int)(chart.tbl_DataSources.FirstOrDefault()?.Id ?? 0);

                    dataModel.ChartInfo = ChartInfo.GetChartInfo(chart, datasourceId);
                }

                var lat = new HierarchyInfo { formula = dataModel.mapModel.lat };
                var lng = new HierarchyInfo { formula = dataModel.mapModel.lng };
                double southWestLat = dataModel.mapModel.bounds._southWest.lat;
                double northEastLat = dataModel.mapModel.bounds._northEast.lat;
                double southWestLng = dataModel.mapModel.bounds._southWest.lng;
                double northEastLng = dataModel.mapModel.bounds._northEast.lng;
                // The zoom level indexes this table and the entry is halved to get the cell size,
                // so zoom 2 gives 90 / 2 = 45. Valid levels run from 0 to 20; a higher level
                // throws on the list indexer.
                var zoomLevelStep = new List<double> { 360.00d, 180.00d, 90.00d, 45.00d, 22.50d, 11.25d, 5.625d, 2.813d, 1.406d, 0.703d, 0.352d, 0.176d, 0.088d, 0.044d, 0.022d, 0.011d, 0.005d, 0.003d, 0.001d, 0.0005d, 0.00025 };
                var step = zoomLevelStep[dataModel.mapModel.zoomLevel] / 2d;
                double mod = zoomLevelStep[dataModel.mapModel.zoomLevel] / 2d;
                int maxSymbolPerOne = dataModel.mapModel.maxSymbol / 2 / 2;

                dataModel.globalFilters = dataModel.globalFilters ?? new List<UsersProperty>();
                // The latitude range is widened by three cells on each side, while longitude uses
                // the raw bounds. For example, bounds 10..20 with step 2 keep latitudes 4..26.
                dataModel.globalFilters.Add(new UsersProperty { ValuesType = UsersProperty.ValuesTypeEnum.NumberRange, Key = dataModel.mapModel.lat, Value = new List<string> { $"{southWestLat - step * 3}", $"{northEastLat + step * 3}" } });
                dataModel.globalFilters.Add(new UsersProperty { ValuesType = UsersProperty.ValuesTypeEnum.NumberRange, Key = dataModel.mapModel.lng, Value = new List<string> { $"{southWestLng}", $"{northEastLng}" } });

                // Snaps each latitude down to a multiple of mod using a decimal remainder, so all
                // points in one cell share a key. For example, 35.7 with mod 22.5 becomes 35.7 -
                // 13.2 = 22.5.
                var latHierarchy = new HierarchyInfo
                {
                    sortKey = "1",
                    applyLevel = 1,
                    formula =
                        $"{dataModel.mapModel.lat} - (cast({dataModel.mapModel.lat} as decimal(38,19)) % cast({mod} as decimal(38,19)))"
                };
                // Applies the same snapping to longitude, using step, which holds the same value
                // as mod.
                var lngHierarchy = new HierarchyInfo
                {
                    sortKey = "1",
                    applyLevel = 1,
                    formula =
                        $"{dataModel.mapModel.lng} - (cast({dataModel.mapModel.lng} as decimal(38,19)) % cast({step} as decimal(38,19)))"
                };

                // _system_1 and _system_2 convert degrees to radians, average the cosine or sine
                // within each cell, and convert the result back to degrees. _system_3 counts
                // distinct longitudes in the cell. lng and lat wrap the raw coordinate formulas,
                // not the snapped ones.
                var hierarchieis = new List<HierarchyInfo>
                {
                    new HierarchyInfo { Name = "_system_1", aggregation = "SUM", formula = $"ACOS( avg(COS(PI() * {lng.formula} / 180)))  * 180 / PI()" },
                    new HierarchyInfo { Name = "_system_2", aggregation = "SUM", formula = $"ASIN( avg(SIN(PI() * {lat.formula} / 180)))  * 180 / PI()" },
                    new HierarchyInfo { Name = "_system_3", aggregation = "SUM", formula = $"count(distinct {lng.formula})" }
                };

                // The latitude formula must reference exactly one data source. More than one
                // raises the exception below, and none leaves First() with no element to return.
                var ids = TableFromPivot.GetDatasourceInFormulaInt(lat.formula).Item2;
                if (ids.Count > 1)
                {
                    throw new Exception("امکان رسم هیستوگرام برای فرمول‌های ترکیبی وجود ندارد و تنها باید در فرمول یک فیلد استفاده شده باشد");
                }
                var ds = db.tbl_DataSources.Find(ids.First());

                // For ModelType 1, the cell keys are added to the data source as computed columns
                // whose names include the zoom level, so each level gets its own pair of columns.
                if (ds.ModelType == 1) // tabular
                {
                    var nameLat = $"sadaf_lat_{dataModel.mapModel.zoomLevel}";
                    var nameLng = $"sadaf_lng_{dataModel.mapModel.zoomLevel}";
                    await OlapController.addColumnImp(new OlapHelper.AddColumnModel
                    {
                        datasourceId = (int)(ds.Id),
                        name = nameLat,
                        formula = $"{dataModel.mapModel.lat} - MOD({dataModel.mapModel.lat} , {step})"
                    }, false, routeInfo);

                    await OlapController.addColumnImp(new OlapHelper.AddColumnModel
                    {
                        datasourceId = (int)(ds.Id),
                        name = nameLng,
                        formula = $"{dataModel.mapModel.lng} - MOD({dataModel.mapModel.lng} , {step})"
                    }, false, routeInfo);


                    // The hierarchies now point at those columns as [id<Id>].[name] and are locked
                    // with preventChangeByUser. The measures below average with averagex over the
                    // data source table, and the distinct count is dropped.
                    latHierarchy = new HierarchyInfo
                    {
                        sortKey = $"[id{ds.Id}].[{nameLat}]",
                        applyLevel = 1,
                        formula = $"[id{ds.Id}].[{nameLat}]",
                        preventChangeByUser = true
                    };

                    lngHierarchy = new HierarchyInfo
                    {
                        sortKey = $"[id{ds.Id}].[{nameLng}]",
                        applyLevel = 1,
                        formula = $"[id{ds.Id}].[{nameLng}]",
                        preventChangeByUser = true
                    };

                    hierarchieis = new List<HierarchyInfo>
                    {
                        new HierarchyInfo { preventChangeByUser = true, Name = "_system_1", aggregation = "SUM", formula = $"ACOS( averagex([id{ds.Id}] ,COS(PI() * {lng.formula} / 180)))  * 180 / PI()" },
                        new HierarchyInfo { preventChangeByUser = true, Name = "_system_2", aggregation = "SUM", formula = $"ASIN( averagex([id{ds.Id}] ,SIN(PI() * {lat.formula} / 180)))  * 180 / PI()" }
                    };
                }


                // Setting chartId to -1 puts the model in the state the check at the top treats as
                // carrying its own ChartInfo, which now holds the rewritten hierarchies.
                dataModel.chartId = -1;

                // Measures go in front of any existing series levels, and the two cell keys
                // replace the chart's hierarchies entirely.
                dataModel.ChartInfo.SeriesLevel.InsertRange(0, hierarchieis);
                dataModel.ChartInfo.Hierarchies = new List<HierarchyInfo> { latHierarchy, lngHierarchy };

                return await new ChartDataController().getData(dataModel, cancellationToken);
            }

        }



    
        /// <summary>
        /// Accepts a chart model but returns an empty 200 response without reading it.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getPoints([FromBody] ChartDataModel dataModel, CancellationToken cancellationToken)
        {
            return Ok();
        }

     

        /// <summary>
        /// Rename payload for edit: id selects the tbl_MapData row and name is the new value.
        /// </summary>
        public class Model
        {
            public int id { set; get; }
            public string name { set; get; }
        }
        /// <summary>
        /// Returns only Id and Name for every stored map. The permission check before it throws
        /// when the user lacks the permission, so no list is built.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetList()
        {
            Permissions.HasFunctionalPermissionWithException((int)ELVIVEXEnums.functionalPermission.مشاهده_نقشه, User.Identity.Name, LogManager.GetRouteInfo(this));
            var db = new DashboardAppDataEntities();

            var list = db.tbl_MapData.Select(m => new { m.Id, m.Name }).ToList();
            return Ok(new { success = true, data = list });
        }

        /// <summary>
        /// Returns the stored map's name and content; an unknown Id yields success false rather
        /// than an error status. It checks the same permission as edit and Upload.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int Id)
        {

            Permissions.HasFunctionalPermissionWithException((int)ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, LogManager.GetRouteInfo(this));

            var db = new DashboardAppDataEntities();
            var map = db.tbl_MapData.FirstOrDefault(m => m.Id == Id);
            if (map != null)
            {
                return Ok(new { success = true, data = new { name = map.Name, content = map.Data } });
            }
            return Ok(new { success = false });
        }

        /// <summary>
        /// Deletes the map with the given Id; an unknown Id is ignored and nothing is saved.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void remove(int Id)
        {
            Permissions.HasFunctionalPermissionWithException((int)ELVIVEXEnums.functionalPermission.حذف_نقشه, User.Identity.Name, LogManager.GetRouteInfo(this));

            using (var db = new DashboardAppDataEntities())
            {
                var map = db.tbl_MapData.FirstOrDefault(m => m.Id == Id);
                if (map != null)
                {
                    db.tbl_MapData.Remove(map);
                    db.SaveChanges();
                }
            }
        }


        /// <summary>
        /// Only the name changes and Data stays as uploaded; an unknown id saves nothing.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void edit(Model model)
        {
            Permissions.HasFunctionalPermissionWithException((int)ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, LogManager.GetRouteInfo(this));

            using (var db = new DashboardAppDataEntities())
            {
                var map = db.tbl_MapData.FirstOrDefault(m => m.Id == model.id);
                if (map != null)
                {
                    map.Name = model.name;
                    db.SaveChanges();
                }
            }
        }


        /// <summary>
        /// Reads a multipart post, letting the provider write its parts to files under App_Data,
        /// then stores the text of the first file as a new map named by the form field name.
        /// Without a file, id stays 0 while the log entry and success response still follow.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Upload()
        {
            Permissions.HasFunctionalPermissionWithException((int)ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, LogManager.GetRouteInfo(this));

            var id = 0;
            var root = HttpContext.Current.Server.MapPath("~/App_Data");
            var provider = new MultipartFormDataStreamProvider(root);

            await Request.Content.ReadAsMultipartAsync(provider);

            var name = provider.FormData.Get("name").ToString();
            var file = provider.FileData.FirstOrDefault();
            var sb = new StringBuilder();

            if (file != null)
            {
                var fileName = Path.GetFileName(file.LocalFileName);

                var db = new DashboardAppDataEntities();
                var map = new tbl_MapData
                {
                    Name = name,
                    Data = File.ReadAllText(file.LocalFileName)
                };
                db.tbl_MapData.Add(map);
                db.SaveChanges();
                // SaveChanges fills in the new row's Id, which the response returns for later Get
                // or edit calls.
                id = map.Id;
            }

            await LogManager.Instance.Log(this, "Maps", "New", "Ok", name);

            return Ok(new { success = true, message = sb.ToString(), name, id });
        }


    }
}
