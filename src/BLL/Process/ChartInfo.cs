using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// What a chart shows: its levels (Hierarchies, the rows), measures (SeriesLevel), filters
    /// (Where, kept in tbl_Charts.Provisions), its settings (Detail, JSON) and its source.
    /// </summary>
    public class ChartInfo
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public bool IsCustom { get; set; }
        public string Detail { get; set; } = "{}";
        public List<HierarchyInfo> Hierarchies { get; set; }
        public List<HierarchyInfo> SeriesLevel { get; set; }
        public List<HierarchyInfo> Where { get; set; }
        public string CubeName { get; set; }
        public int? DataSourceId { get; set; }
        /// <summary>
        /// 1 when the chart reads an OLAP cube (a source of Type 1 without a query); otherwise 0.
        /// </summary>
        public int selectedOption { get; set; }
        public bool ExportApi { get; set; }
        /// <summary>
        /// The key the public export of the chart asks for (tbl_Charts.PublicId).
        /// </summary>
        public Guid? apiKey { get; set; }
        /// <summary>
        /// A total the measures are also given as percentages of (a combined KPI's first value).
        /// </summary>
        public string Aggregation { get; set; }
        public string Callback { get; set; }
        /// <summary>
        /// The filters of the page the chart is computed with (those of its ChartDataModel).
        /// </summary>
        public List<Security.UsersProperty> globalFilters { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// The chart of the id as stored (an empty chart for no id, 0 or less).
        /// </summary>
        public static ChartInfo GetChartInfo(int id)
        {
            if (id <= 0)
                return new ChartInfo { Id = id };
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    throw new UserErrorException("نمودار مورد نظر در سیستم وجود ندارد");
                return GetChartInfo(db, chart, (int)(chart.tbl_DataSources.FirstOrDefault()?.Id ?? chart.DatasourceId ?? 0));
            }
        }

        /// <summary>
        /// The chart as stored, reading its data from the given source.
        /// </summary>
        public static ChartInfo GetChartInfo(tbl_Charts chart, int dataSourceId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                return GetChartInfo(db, chart, dataSourceId);
            }
        }

        private static ChartInfo GetChartInfo(DashboardAppDataEntities db, tbl_Charts chart, int dataSourceId)
        {
            int option = 0;
            var ds = db.tbl_DataSources.Find((long)dataSourceId);
            if (ds != null && ds.Type == (int)DataSource.DataSourceType.Olap && string.IsNullOrEmpty(DataSource.DataSourceDetailNew.Decode(ds.Detail).Query))
                option = 1;
            return new ChartInfo
            {
                Id = chart.Id,
                Title = chart.Name,
                Description = chart.Description,
                Type = chart.Type,
                IsCustom = chart.IsCustom,
                Detail = string.IsNullOrEmpty(chart.Detail) ? "{}" : chart.Detail,
                Hierarchies = Levels(chart.Hierarchies),
                SeriesLevel = Levels(chart.SeriesLevel),
                Where = Levels(chart.Provisions),
                CubeName = chart.CubeName,
                DataSourceId = dataSourceId,
                selectedOption = option,
                ExportApi = chart.ExportApi,
                apiKey = Guid.TryParse(chart.PublicId, out var key) ? key : (Guid?)null,
                Version = chart.Version
            };
        }

        private static List<HierarchyInfo> Levels(string json)
        {
            return string.IsNullOrEmpty(json) ? new List<HierarchyInfo>() : JsonConvert.DeserializeObject<List<HierarchyInfo>>(json) ?? new List<HierarchyInfo>();
        }

        /// <summary>
        /// Every level of the chart: its dimensions, measures and filters.
        /// </summary>
        public List<HierarchyInfo> GetAllHierarchyInfo()
        {
            return (Hierarchies ?? new List<HierarchyInfo>()).Concat(SeriesLevel ?? new List<HierarchyInfo>()).Concat(Where ?? new List<HierarchyInfo>()).ToList();
        }
    }
}
