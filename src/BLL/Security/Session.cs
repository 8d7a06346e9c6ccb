namespace BLL.Security
{
    /// <summary>
    /// What a viewer's session holds for the charts they look at.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// A chart's levels as the viewer filtered them.
        /// </summary>
        public class FilterHierarchy : Process.FilterHierarchy
        {
        }
    }
}
