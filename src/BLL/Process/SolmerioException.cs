namespace BLL.Process
{
    /// <summary>
    /// The same user-facing error as SadafException, under the name some controllers use.
    /// </summary>
    public class SolmerioException : SadafException
    {
        public SolmerioException(string title, string desc) : base(title, desc)
        {
        }
    }
}
