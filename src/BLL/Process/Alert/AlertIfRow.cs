namespace BLL.Process.Alert
{
    /// <summary>
    /// A condition of an alert's rule: a series (firstField) compared (operand: 1 equal, 2 not
    /// equal, 3 greater, 4 greater or equal, 5 less, 6 less or equal, 7 contains, 8 does not
    /// contain) with a number or text (secondFieldInput, when secondFieldIsText) or with another
    /// series of the same row (secondFieldSelect).
    /// </summary>
    public class AlertIfRow
    {
        public string firstField { get; set; }
        public int operand { get; set; }
        public string secondFieldInput { get; set; }
        public bool secondFieldIsText { get; set; }
        public string secondFieldSelect { get; set; }
    }
}
