namespace BLL.Process
{
    /// <summary>
    /// A member picked in a filter control.
    /// </summary>
    public class UserControlMembers
    {
        public string Uniquename { get; set; }
        public string Caption { get; set; }
    }
}
