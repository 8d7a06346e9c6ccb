namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A chart a combined chart is made of.
    /// </summary>
    public class SelectedChart
    {
        public int Id { get; set; }
    }
}
