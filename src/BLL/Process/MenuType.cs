namespace BLL.Process
{
    /// <summary>
    /// Kinds of menu (tbl_Menus.Type).
    /// </summary>
    public enum MenuType
    {
        Chart = 4
    }
}
