namespace BLL.Dashboard
{
    /// <summary>
    /// The kinds of secured item, as kept in security_PermissionsInRoles.ObjectType.
    /// </summary>
    public enum ObjectType
    {
        DataSource = 1,
        DashboardObject = 2,
        Menu = 3,
        MainMenu = 4,
        Package = 7,
        Form = 8,
        User = 9,
        MenuCategory = 10,
        Theme = 12
    }
}
