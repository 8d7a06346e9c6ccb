using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A combined chart's settings (combo of its Detail): the charts it is made of.
    /// </summary>
    public class Combo
    {
        public List<SelectedChart> selectedChart { get; set; }

        public class SelectedChart
        {
            public int Id { get; set; }
        }
    }
}
