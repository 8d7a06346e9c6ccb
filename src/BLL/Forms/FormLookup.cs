using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A control that points at a row of another form (form): the control keeps that row's id;
    /// the row is shown by the values of keyControls (controls of that form) or by keyFormula.
    /// keyControlsBindedValue holds, once bound, those values of the row pointed at.
    /// </summary>
    public class FormLookup
    {
        public int form { get; set; }
        public string keyFormula { get; set; }
        public List<string> keyControls { get; set; }
        public List<LabelValue> keyControlsBindedValue { get; set; }
    }
}
