namespace BLL.Language
{
    /// <summary>
    /// The users' languages (UsersDetail.Language).
    /// </summary>
    public static class Language
    {
        public enum LanguageType
        {
            Persian = 0
        }
    }
}
