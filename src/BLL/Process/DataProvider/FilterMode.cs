namespace BLL.Process.DataProvider
{
    /// <summary>
    /// What a chart does with a filter of the page on one of its levels.
    /// </summary>
    public enum FilterMode
    {
        Apply = 0,
        Disable = 1
    }
}
