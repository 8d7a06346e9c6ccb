namespace BLL
{
    /// <summary>
    /// Kinds of folder (tbl_Packages.Scope) under the names the form builder uses.
    /// </summary>
    public enum Scope
    {
        Form = 4
    }
}
