namespace BLL.Process
{
    /// <summary>
    /// A key and its value (e.g. a drill-down step: the level and the member picked).
    /// </summary>
    public class KeyValue
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
