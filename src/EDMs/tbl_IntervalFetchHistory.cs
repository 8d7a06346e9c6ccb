/*
 * One fetch run on a datasource, with its From and To range kept as strings, the execution date,
 * Duration and EffectedRows.
 */
namespace EDMs
{
    using System;

    public partial class tbl_IntervalFetchHistory
    {
        public int Id { get; set; }
        public int DatasourceId { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public DateTime ExecuteDate { get; set; }
        public int? Duration { get; set; }
        public int? EffectedRows { get; set; }
    }
}
