/*
 * A project record holding an integer Id and a Name string.
 */
namespace EDMs
{
    public partial class kpi_Projects
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
