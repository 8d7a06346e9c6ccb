/*
 * An alert set on a chart by ChartId, with its Title, Type, a Schedule string, a JobGuid string
 * and a Date.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Alerts
    {
        public int Id { get; set; }
        public int ChartId { get; set; }
        public int AlertId { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Schedule { get; set; }
        public string JobGuid { get; set; }
        public DateTime Date { get; set; }
    }
}
