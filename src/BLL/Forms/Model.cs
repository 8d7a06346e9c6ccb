using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A form's design as kept in tbl_Forms.Detail: its controls, which may hold other controls.
    /// </summary>
    public class Model
    {
        public List<Control> controls { get; set; } = new List<Control>();
    }
}
