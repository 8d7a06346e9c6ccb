/*
 * A cached chart result JSON stored under its request Hash. Drill reuses it only while createDate
 * is later than the LastRefresh of every linked datasource.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Cache
    {
        public tbl_Cache()
        {
            this.tbl_Cache_Datasource = new HashSet<tbl_Cache_Datasource>();
        }

        public int Id { get; set; }
        public int ChartId { get; set; }
        public string Hash { get; set; }
        public string Result { get; set; }
        public DateTime createDate { get; set; }

        public virtual ICollection<tbl_Cache_Datasource> tbl_Cache_Datasource { get; set; }
    }
}
