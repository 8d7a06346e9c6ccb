using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A sub-form: its rows, each a list of controls. In a form's design the one row is the
    /// template of a row; emptyRow holds it for a page that starts with no rows. deletedIds are
    /// the ids of sub-rows to remove when the row is saved.
    /// </summary>
    public class MultiRowForm
    {
        public List<List<Control>> rows { get; set; } = new List<List<Control>>();
        public List<Control> emptyRow { get; set; }
        public List<int> deletedIds { get; set; }

        /// <summary>
        /// The first row (the template, in a design); empty when there is none.
        /// </summary>
        public List<Control> getFirstRow()
        {
            if (rows != null && rows.Count > 0)
                return rows[0];
            return emptyRow ?? new List<Control>();
        }
    }
}
