/*
 * An entity for a KPI row. Project, Parent and Link are plain nullable ids with no navigation
 * properties, and the KPI's dimensions come through kpi_Kpi_Dimention link rows.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class kpi_Kpis
    {
        /// <summary>
        /// The link collection starts as an empty set, so dimension links can be added to a new KPI
        /// without a null check.
        /// </summary>
        public kpi_Kpis()
        {
            this.kpi_Kpi_Dimention = new HashSet<kpi_Kpi_Dimention>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int? Project { get; set; }
        public int? Parent { get; set; }
        public string Period { get; set; }
        public string Aggregation { get; set; }
        public double? Weight { get; set; }
        public string DataMode { get; set; }
        public int? Link { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string Detail { get; set; }

        public virtual ICollection<kpi_Kpi_Dimention> kpi_Kpi_Dimention { get; set; }
    }
}
