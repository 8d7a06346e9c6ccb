namespace BLL.Process
{
    /// <summary>
    /// How a user signed in (tbl_OnlineUsers.Type).
    /// </summary>
    public enum UserLoginType
    {
        Web = 0,
        Mobile = 1
    }
}
