namespace BLL.Language
{
    /// <summary>
    /// Kinds of item named in tbl_Messages.ObjectType, besides those of Messages.Section.
    /// </summary>
    public enum ObjectType
    {
        Package = 6
    }
}
