/*
 * An entity for kpi_Dimentions rows: a name and description, plus nullable creation and edit times
 * with Owner and EditUser.
 */
namespace EDMs
{
    using System;

    public partial class kpi_Dimentions
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public DateTime? CreateDate { get; set; }
        public int? Owner { get; set; }
        public DateTime? EditDate { get; set; }
        public int? EditUser { get; set; }
    }
}
