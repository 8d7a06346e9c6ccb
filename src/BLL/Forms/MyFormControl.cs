namespace BLL.Forms
{
    /// <summary>
    /// Kinds of control under the names the backups use: those kept in sub-tables.
    /// </summary>
    public static class MyFormControl
    {
        public enum DataType
        {
            DropDown = Control.ControlType.dropdown,
            File = Control.ControlType.Image,
            Grid = Control.ControlType.MultiRowForm
        }
    }
}
