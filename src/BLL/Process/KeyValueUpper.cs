namespace BLL.Process
{
    /// <summary>
    /// A member of a column: its caption (Key) and value.
    /// </summary>
    public class KeyValueUpper
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
