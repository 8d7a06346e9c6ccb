/*
 * An entity for kpi_Areas rows: an id, a name and a description.
 */
namespace EDMs
{
    public partial class kpi_Areas
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
    }
}
