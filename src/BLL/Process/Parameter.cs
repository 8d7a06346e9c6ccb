namespace BLL.Process
{
    /// <summary>
    /// Values given to a chart's filters.
    /// </summary>
    public static class Parameter
    {
        /// <summary>
        /// Where a filter's default comes from: a variable of the page's own, or a function.
        /// </summary>
        public enum Types
        {
            Local = 1,
            UqlFunction = 2
        }
    }
}
