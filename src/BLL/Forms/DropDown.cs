using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A dropdown's choices: fixed ones (items), or the rows of a data source
    /// (remoteDatasource.value its id) with the column (or, for "سفارشی...", the formula) of the
    /// keys and of the labels; or users or roles (isRole). The choices picked are in listValue.
    /// </summary>
    public class DropDown
    {
        public List<LabelValue> items { get; set; }
        public LabelValue remoteDatasource { get; set; }
        public string remoteColumnKey { get; set; }
        public string remoteColumnKeyFormula { get; set; }
        public string remoteColumnLabel { get; set; }
        public string remoteColumnLabelFormula { get; set; }
        /// <summary>
        /// More than one choice; they are kept in a sub-table of the form's table.
        /// </summary>
        public bool multiSelectDropdown { get; set; }
        public bool isRole { get; set; }
        public List<string> listValue { get; set; }
    }
}
