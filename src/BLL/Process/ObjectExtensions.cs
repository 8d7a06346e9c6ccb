namespace BLL.Process
{
    /// <summary>
    /// Small checks on any value.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// True unless the value is null (or an empty string).
        /// </summary>
        public static bool isNotNull(this object value)
        {
            return value != null && !(value is string s && s.Length == 0);
        }
    }
}
