using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// A row as kept in a version (tbl_Versions.Content): the form's controls with their values
    /// only, without their settings.
    /// </summary>
    public class ModelValueOnly
    {
        public string name { get; set; }
        public List<ValueOnly> controls { get; set; }

        public class ValueOnly
        {
            public string name { get; set; }
            public string label { get; set; }
            public string columnName { get; set; }
            public int type { get; set; }
            public string value { get; set; }
            public int rowId { get; set; }
            public List<ValueOnly> controls { get; set; }
            public Rows multiRowForm { get; set; }
            public Choices dropdown { get; set; }
        }

        public class Rows
        {
            public List<List<ValueOnly>> rows { get; set; }
        }

        public class Choices
        {
            public List<string> listValue { get; set; }
        }
    }
}
