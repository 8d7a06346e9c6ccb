namespace BLL
{
    /// <summary>
    /// Kinds of form control (BLL.Forms.Control.type) under the names the lookups use.
    /// </summary>
    public static class Cmd
    {
        public enum DataType
        {
            SdDropSown = Forms.Control.ControlType.dropdown,
            SdAttachment = Forms.Control.ControlType.FormLookup,
            SdMultiRow = Forms.Control.ControlType.MultiRowForm
        }
    }
}
