namespace BLL.Process
{
    /// <summary>
    /// What a stored file (tbl_Files.Type) belongs to; 0 is a file of no particular owner, 1 an
    /// uploaded picture.
    /// </summary>
    public enum TableEnums
    {
        Theme = 2
    }
}
