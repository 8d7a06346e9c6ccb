using System.Collections.Generic;
using BLL.Process.Alert;

namespace BLL.KPI.KpiModels
{
    /// <summary>
    /// Where an indicator's values come from (kpi_Kpis.Detail): a chart whose rows are copied
    /// into kpi_Values, which of its columns goes to which dimension, and when it is read again.
    /// </summary>
    public class KpiDetail
    {
        public int chartId { get; set; }
        public ColumnMap columnMap { get; set; }

        /// <summary>
        /// When the chart is read again; null for never.
        /// </summary>
        public KpiSchedule schedule { get; set; }

        public class ColumnMap
        {
            /// <summary>
            /// The chart's dimension columns, in the chart's order.
            /// </summary>
            public List<DimMap> dims { get; set; }

            /// <summary>
            /// The chart's series that holds the value.
            /// </summary>
            public string valueColumn { get; set; }
        }

        /// <summary>
        /// A chart column (name) and the kpi_Values column it fills: a dimension id, or -1 the
        /// Persian date, -2 the date, -3 the time; a column with no name is skipped.
        /// </summary>
        public class DimMap
        {
            public string name { get; set; }
            public int dim { get; set; }
        }

        /// <summary>
        /// A schedule (see JobManager.ScheduleInfo) and the job it is running as.
        /// </summary>
        public class KpiSchedule : JobManager.ScheduleInfo
        {
            public string jobGuid { get; set; }
        }
    }
}
