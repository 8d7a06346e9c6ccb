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
        public string Detail { get; set; } = "{}";
        public List<HierarchyInfo> Hierarchies { get; set; }
        public List<HierarchyInfo> SeriesLevel { get; set; }
        public List<HierarchyInfo> Where { get; set; }
        public int? DataSourceId { get; set; }

        /// <summary>
        /// The chart of the id as stored.
        /// </summary>
        public static ChartInfo GetChartInfo(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    throw new UserErrorException("نمودار مورد نظر در سیستم وجود ندارد");
                return new ChartInfo
                {
                    Id = chart.Id,
                    Title = chart.Name,
                    Detail = string.IsNullOrEmpty(chart.Detail) ? "{}" : chart.Detail,
                    Hierarchies = Levels(chart.Hierarchies),
                    SeriesLevel = Levels(chart.SeriesLevel),
                    Where = Levels(chart.Provisions),
                    DataSourceId = (int?)chart.tbl_DataSources.FirstOrDefault()?.Id ?? chart.DatasourceId
                };
            }
        }

        /// <summary>
        /// Every level of the chart: its dimensions, measures and filters.
        /// </summary>
        public List<HierarchyInfo> GetAllHierarchyInfo()
        {
            return (Hierarchies ?? new List<HierarchyInfo>()).Concat(SeriesLevel ?? new List<HierarchyInfo>()).Concat(Where ?? new List<HierarchyInfo>()).ToList();
        }

        private static List<HierarchyInfo> Levels(string json)
        {
            return string.IsNullOrEmpty(json) ? new List<HierarchyInfo>() : JsonConvert.DeserializeObject<List<HierarchyInfo>>(json) ?? new List<HierarchyInfo>();
        }
    }
}
