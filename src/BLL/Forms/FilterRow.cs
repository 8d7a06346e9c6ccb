namespace BLL.Forms
{
    /// <summary>
    /// A filter of a dropdown's or lookup's choices on a column (sourceField, or for
    /// "سفارشی..." the formula sourceFieldFormula) of the source: type 1 a fixed value
    /// (staticValue), 2 the value of another control (controlValue), 3 the values of the user's
    /// variable named staticValue.
    /// </summary>
    public class FilterRow
    {
        public int type { get; set; }
        public string sourceField { get; set; }
        public string sourceFieldFormula { get; set; }
        public string staticValue { get; set; }
        public string controlValue { get; set; }
    }
}
