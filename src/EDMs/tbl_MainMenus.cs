/*
 * A top-level menu entry with Name, Type, a Parent id and Detail text. It also records who created
 * and last updated it, and when.
 */
namespace EDMs
{
    using System;

    public partial class tbl_MainMenus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Parent { get; set; }
        public string Detail { get; set; }
        public int? Owner { get; set; }
        public DateTime? CreateDate { get; set; }
        public int? UpdateUser { get; set; }
        public DateTime? UpdateDate { get; set; }
    }
}
