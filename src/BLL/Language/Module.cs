namespace BLL.Language
{
    /// <summary>
    /// Kinds of item named in tbl_Messages under the names the chart designer uses.
    /// </summary>
    public enum Module
    {
        chart = Process.Messages.ObjectType.Chart
    }
}
