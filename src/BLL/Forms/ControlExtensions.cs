using System.Collections.Generic;
using System.Linq;

namespace BLL.Forms
{
    /// <summary>
    /// Finding controls of a form.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// The control of the name (or column name); refused when the form has none.
        /// </summary>
        public static Control FindControl(this List<Control> controls, string name)
        {
            return controls.FirstOrDefault(m => m.name == name) ?? controls.FirstOrDefault(m => m.columnName == name)
                ?? throw new Process.UserErrorException("کنترل «" + name + "» در فرم وجود ندارد");
        }
    }
}
