using System.Collections.Generic;
using BLL.Process;

namespace BLL.Forms
{
    /// <summary>
    /// Rows picked on a chart (chartInPageId, a tbl_Menu_Chart id, with the page's filters) for
    /// a change of many rows at once: command "edit-all" or "copy-all", or a delete of them all.
    /// </summary>
    public class Filters
    {
        public string command { get; set; }
        public int chartInPageId { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<Process.Filter> otherFilters { get; set; }
    }
}
