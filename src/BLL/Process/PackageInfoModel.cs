using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// Items of a package tree to move or delete: packages (type 1) and the contents of packages
    /// (type 2: charts, data sources, relations or forms, as the scope says).
    /// </summary>
    public class PackageInfoModel
    {
        public List<Item> ids { get; set; } = new List<Item>();

        /// <summary>
        /// The package the items move into (null: the root).
        /// </summary>
        public int? packageId { get; set; }

        /// <summary>
        /// 1 charts, 2 data sources, 3 data source relations, 4 forms.
        /// </summary>
        public int scope { get; set; }

        public class Item
        {
            public int? id { get; set; }
            public int type { get; set; }
        }
    }
}
