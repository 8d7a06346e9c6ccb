/*
 * Places a chart on a menu page. Drill finds this row by ChartInPageId to name both the page and
 * the chart in its log.
 */
namespace EDMs
{
    public partial class tbl_Menu_Chart
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int ChartId { get; set; }

        public virtual tbl_Charts tbl_Charts { get; set; }
        public virtual tbl_Menus tbl_Menus { get; set; }
    }
}
