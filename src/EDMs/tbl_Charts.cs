/*
 * A chart definition. It holds its Detail text, the Hierarchies, SeriesLevel, Kpis and Measurs
 * strings, the cube name and datasource id, owner and package ids, and versioning through Version
 * and LastVersionChartId. The chart links to its datasources and, through tbl_Menu_Chart, to the
 * pages it is placed on. The constructor starts both sets empty.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Charts
    {
        public tbl_Charts()
        {
            this.tbl_DataSources = new HashSet<tbl_DataSources>();
            this.tbl_Menu_Chart = new HashSet<tbl_Menu_Chart>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Uniquename { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public bool IsCustom { get; set; }
        public string Detail { get; set; }
        public string Hierarchies { get; set; }
        public string SeriesLevel { get; set; }
        public string Provisions { get; set; }
        public string Kpis { get; set; }
        public string Measurs { get; set; }
        public string CubeName { get; set; }
        public int? DatasourceId { get; set; }
        public int? PackageId { get; set; }
        public int? UserId { get; set; }
        public int? OwnerUser { get; set; }
        public string PublicId { get; set; }
        public int Version { get; set; }
        public int? LastVersionChartId { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public bool Trash { get; set; }
        public bool ExportApi { get; set; }
        /// <summary>
        /// When the license enables SecurityCert, Drill checks this row with Integrity.CheckSign
        /// before it draws the chart.
        /// </summary>
        public string Sign { get; set; }

        /// <summary>
        /// Drill uses the first datasource in this set as the chart's datasource id, and 0 when the
        /// set is empty.
        /// </summary>
        public virtual ICollection<tbl_DataSources> tbl_DataSources { get; set; }
        public virtual ICollection<tbl_Menu_Chart> tbl_Menu_Chart { get; set; }
    }
}
