/*
 * A comment attached to chart data. It records the chart, dashboard and datasource ids, each with
 * the version current when the comment was made. It also keeps the WhereHash and Filters in force,
 * the Dimention, Label, Measure and Value it refers to, and the text and dates. An optional Owner
 * user and ParentId come with it. Rows of the same type hang off tbl_Comments1, which the
 * constructor starts empty.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Comments
    {
        public tbl_Comments()
        {
            this.tbl_Comments1 = new HashSet<tbl_Comments>();
        }

        public int Id { get; set; }
        public int ChartId { get; set; }
        public int ChartVersion { get; set; }
        public int DashboardId { get; set; }
        public int DashboardVersion { get; set; }
        public int DatasourceId { get; set; }
        public int DatasourceVersion { get; set; }
        public string WhereHash { get; set; }
        public string Data { get; set; }
        public string Dimention { get; set; }
        public string Filters { get; set; }
        public int? Owner { get; set; }
        public string Comment { get; set; }
        public int? ParentId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime EditedDate { get; set; }
        public string Label { get; set; }
        public string Measure { get; set; }
        public double? Value { get; set; }

        public virtual security_Users security_Users1 { get; set; }
        public virtual ICollection<tbl_Comments> tbl_Comments1 { get; set; }
    }
}
