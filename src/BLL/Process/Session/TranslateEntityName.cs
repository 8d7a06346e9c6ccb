namespace BLL.Process.Session
{
    /// <summary>
    /// Kinds of item whose names are translated, by their table.
    /// </summary>
    public enum TranslateEntityName
    {
        tbl_Charts = Messages.ObjectType.Chart
    }
}
