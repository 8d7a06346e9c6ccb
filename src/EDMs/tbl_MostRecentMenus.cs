/*
 * Pairs a MenuId with a userId and the date of the entry.
 */
namespace EDMs
{
    using System;

    public partial class tbl_MostRecentMenus
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int userId { get; set; }
        public DateTime date { get; set; }
    }
}
