namespace BLL.Process
{
    /// <summary>
    /// A role (id) and the actions (a sum of 1 view, 2 edit, 4 delete, 8 change rights) it gets.
    /// </summary>
    public class FormPermission
    {
        public int id { get; set; }
        public int action { get; set; }
    }
}
