using BLL.Dashboard;

namespace BLL.Security
{
    /// <summary>
    /// Kinds of secured item under the names the themes' editor uses.
    /// </summary>
    public enum SystemObjects
    {
        theme = ObjectType.Theme
    }
}
