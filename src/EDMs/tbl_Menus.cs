/*
 * A menu entry holding its Type, Link, Detail layout and Order within MenuCategoryId. It also has
 * the Active and ShowWhenInactive flags, two title display options, the Purpose and business
 * branch fields, optional Analyst and Owner ids, timestamps and a Sign. Charts are placed on it
 * through tbl_Menu_Chart, and it joins categories through tbl_Menu_MenuCategory. The constructor
 * starts both sets empty.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Menus
    {
        public tbl_Menus()
        {
            this.tbl_Menu_Chart = new HashSet<tbl_Menu_Chart>();
            this.tbl_Menu_MenuCategory = new HashSet<tbl_Menu_MenuCategory>();
            // A new dashboard page (api/Menus/save) starts with an empty layout, as addMenu gives it.
            this.Detail = "{}";
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Link { get; set; }
        public string Detail { get; set; }
        public int Order { get; set; }
        public int MenuCategoryId { get; set; }
        public bool Active { get; set; }
        public bool ShowWhenInactive { get; set; }
        public bool showTitle { get; set; }
        public bool showTitleFullscreen { get; set; }
        public string Purpose { get; set; }
        public string BusinessBranch { get; set; }
        public string BusinessSubBranch { get; set; }
        public int? Analyst { get; set; }
        public int? Owner { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public string Sign { get; set; }

        public virtual ICollection<tbl_Menu_Chart> tbl_Menu_Chart { get; set; }
        public virtual ICollection<tbl_Menu_MenuCategory> tbl_Menu_MenuCategory { get; set; }
    }
}
