namespace BLL.Forms
{
    /// <summary>
    /// A choice: the text shown, the value kept and, for a row or a user, its id.
    /// </summary>
    public class LabelValue
    {
        public string label { get; set; }
        public string value { get; set; }
        public int id { get; set; }
    }
}
