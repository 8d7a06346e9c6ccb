using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A control of a form: its name, caption, column and UI settings (uiConfigSerialized, a
    /// JSON text, e.g. {"accept": ["image/*", ".pdf"]} for a file field), and the controls it holds.
    /// </summary>
    public class Control
    {
        public string name { get; set; }
        public string caption { get; set; }
        public string columnName { get; set; }
        public string type { get; set; }
        public string uiConfigSerialized { get; set; }
        public List<Control> controls { get; set; }
    }
}
