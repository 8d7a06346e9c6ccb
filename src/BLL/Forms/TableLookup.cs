namespace BLL.Forms
{
    /// <summary>
    /// A control whose value is looked up in a form (type "form") or a data source
    /// ("datasource", id its id): the row whose lookupField (for a form, its id) is the value
    /// given; resultField (or, for "سفارشی...", resultFieldFormula) is what is shown.
    /// </summary>
    public class TableLookup
    {
        public int id { get; set; }
        public string type { get; set; }
        public string lookupField { get; set; }
        public string resultField { get; set; }
        public string resultFieldFormula { get; set; }
    }
}
