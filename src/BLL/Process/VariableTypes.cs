namespace BLL.Process
{
    /// <summary>
    /// Kinds of a user's variables.
    /// </summary>
    public enum VariableTypes
    {
        UserProperty = 0,
        GlobalFilter = 1
    }
}
