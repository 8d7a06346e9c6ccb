namespace BLL
{
    /// <summary>
    /// What a page shows, as the form pages tell the client (2 a form).
    /// </summary>
    public enum PackageType
    {
        Forms = 2
    }
}
