using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A form's design as kept in tbl_Forms.Detail: its controls, which may hold other controls.
    /// </summary>
    public class Model
    {
        public List<Control> controls { get; set; } = new List<Control>();
        /// <summary>
        /// The table the form's rows are kept in, and the sources (ids) that read it.
        /// </summary>
        public MapTable mapTable { get; set; }

        public class MapTable
        {
            public List<int> datasources { get; set; }
        }
    }
}
