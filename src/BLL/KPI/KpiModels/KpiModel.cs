using System.Collections.Generic;
using BLL.Process;
using EDMs;

namespace BLL.KPI.KpiModels
{
    /// <summary>
    /// An indicator (kpi_Kpis) as the KPI pages send and show it: its place in a project's tree
    /// (project, parent), how its values are summed up (aggregation, period, weight), where its
    /// values come from (dataMode; "link" takes them from the indicator named by link) and the
    /// dimensions its values are kept by. Dates are Persian dates (yyyy/MM/dd).
    /// </summary>
    public class KpiModel
    {
        public KpiModel()
        {
        }

        /// <summary>
        /// The stored indicator with its dimensions.
        /// </summary>
        public KpiModel(kpi_Kpis m)
        {
            id = m.Id;
            name = m.Name;
            desc = m.Desc;
            project = m.Project ?? 0;
            parent = m.Parent ?? 0;
            period = m.Period;
            aggregation = m.Aggregation;
            weight = m.Weight;
            dataMode = m.DataMode;
            link = m.Link;
            start = m.Start == null ? null : CommonUtils.PersianDateString(m.Start.Value);
            end = m.End == null ? null : CommonUtils.PersianDateString(m.End.Value);
            order = m.Id;
            dims = new List<KpiDimention>();
            foreach (var d in m.kpi_Kpi_Dimention)
                dims.Add(new KpiDimention { id = d.DimentionId, name = d.kpi_Dimentions?.Name });
        }

        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public int project { get; set; }

        /// <summary>
        /// The parent indicator; 0 for a root of the project.
        /// </summary>
        public int parent { get; set; }
        public string period { get; set; }

        /// <summary>
        /// How the values are summed up: avg (the default), sum, min, max, count or last.
        /// </summary>
        public string aggregation { get; set; }
        public double? weight { get; set; }
        public string dataMode { get; set; }
        public int? link { get; set; }
        public string start { get; set; }
        public string end { get; set; }

        /// <summary>
        /// Place among its siblings (the order they were made in).
        /// </summary>
        public int order { get; set; }
        public List<KpiDimention> dims { get; set; }

        /// <summary>
        /// The children in the tree; null for a leaf.
        /// </summary>
        public List<KpiModel> kpis { get; set; }

        /// <summary>
        /// A leaf's value summed up from kpi_Values (null when it has none).
        /// </summary>
        public double? value { get; set; }
    }

    /// <summary>
    /// A dimension (kpi_Dimentions) an indicator's values are kept by.
    /// </summary>
    public class KpiDimention
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
