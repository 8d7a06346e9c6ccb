namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// Settings of the filters of table charts.
    /// </summary>
    public static class TableFormParameters
    {
        /// <summary>
        /// Where a filter control's starting values come from.
        /// </summary>
        public enum FilterDefaultValueFrom
        {
            None = 0,
            Values = 1,
            FromFunction = 3
        }
    }
}
