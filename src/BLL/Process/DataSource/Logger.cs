namespace BLL.Process.DataSource
{
    /// <summary>
    /// The data sources' logger; Enabled says whether it writes (the audit-log list turns it off).
    /// </summary>
    public class Logger
    {
        public bool Enabled { get; set; } = true;
    }
}
