/*
 * A custom chart entry holding just an integer Id and a Name.
 */
namespace EDMs
{
    public partial class tbl_CustomCharts
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
