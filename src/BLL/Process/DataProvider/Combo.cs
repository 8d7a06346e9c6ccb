using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A combined chart's settings (combo of its Detail): the charts it is made of and its title.
    /// </summary>
    public class Combo
    {
        public string title { get; set; }
        public List<SelectedChart> selectedChart { get; set; }
    }
}
