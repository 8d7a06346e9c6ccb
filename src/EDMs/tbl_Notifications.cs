/*
 * A notification for one user about a chart and a menu by id. It holds an AlertTitle, Content,
 * Color, extra Data, its DateTime and a Readed flag.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Notifications
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int Type { get; set; }
        public int ChartId { get; set; }
        public int MenuId { get; set; }
        public string AlertTitle { get; set; }
        public string Content { get; set; }
        public string Color { get; set; }
        public DateTime DateTime { get; set; }
        public bool Readed { get; set; }
        public string Data { get; set; }
    }
}
