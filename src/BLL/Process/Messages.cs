namespace BLL.Process
{
    /// <summary>
    /// Kinds of item whose names are kept per language in tbl_Messages.ObjectType.
    /// </summary>
    public static class Messages
    {
        public enum ObjectType
        {
            Chart = 3,
            Package = 6
        }
    }
}
