namespace BLL.Dashboard
{
    /// <summary>
    /// The kinds of secured item, as kept in security_PermissionsInRoles.ObjectType.
    /// </summary>
    public enum ObjectType
    {
        DashboardObject = 1,
        Menu = 2,
        MenuCategory = 3,
        MainMenu = 4,
        DataSource = 6,
        Package = 7,
        Form = 8,
        User = 9,
        Theme = 12
    }
}
