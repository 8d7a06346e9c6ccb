using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using BLL.Process;

namespace BLL.Forms
{
    /// <summary>
    /// A control of a form: its name (field-N), caption/label, column (columnName) in the form's
    /// table, kind (type, a ControlType), UI settings (uiConfigSerialized, a JSON text, e.g.
    /// {"accept": ["image/*", ".pdf"]} for a file field), the controls it holds, and, when a row
    /// is shown or sent, its value and the row it belongs to (rowId, 0 for a new row).
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Control
    {
        /// <summary>
        /// Kinds of control. Those with no column of their own (containers, labels, sub-tables)
        /// map to no SQL type (Model.MapTypeToSql).
        /// </summary>
        public enum ControlType
        {
            /// <summary>
            /// A text the program fills and the user only sees (the rows' system columns).
            /// </summary>
            disable = 0,
            text = 1,
            textarea = 2,
            number = 3,
            dropdown = 4,
            DateShamsi = 5,
            TimeShamsi = 6,
            checkbox = 7,
            calculate = 8,
            reverse_calculate = 9,
            /// <summary>
            /// A number the program gives each new row from a template (Numbering).
            /// </summary>
            numbering = 10,
            /// <summary>
            /// Files attached to the row (kept in tbl_Files, listed in a sub-table).
            /// </summary>
            Image = 11,
            /// <summary>
            /// A row of another form, kept as that row's id.
            /// </summary>
            FormLookup = 12,
            /// <summary>
            /// Rows of a sub-form (a table of its own linked to the row).
            /// </summary>
            MultiRowForm = 13,
            /// <summary>
            /// A check that, when on, lets only the roles in accessControlEditRoles edit the row.
            /// </summary>
            AccessControl = 14,
            /// <summary>
            /// A group of controls shown together (controlGroup).
            /// </summary>
            dynamic_image = 15,
            label = 16,
            panel = 17,
            page = 18
        }

        public string name { get; set; }
        public string caption { get; set; }
        public string label { get; set; }
        public string columnName { get; set; }
        public int type { get; set; }
        public string uiConfigSerialized { get; set; }
        public List<Control> controls { get; set; }

        public string value { get; set; }
        /// <summary>
        /// The value a new row starts with; "@today" and "@now" are today's Persian date and the
        /// time.
        /// </summary>
        public string defaultValue { get; set; }
        public int rowId { get; set; }
        public bool canView { get; set; } = true;
        public bool canEdit { get; set; } = true;

        /// <summary>
        /// Who may see and change the control; empty lists are everyone.
        /// </summary>
        public ControlAccess access { get; set; }
        public Validations validations { get; set; }
        public DropDown dropdown { get; set; }
        public FormLookup formLookup { get; set; }
        public MultiRowForm multiRowForm { get; set; }
        public ControlGroup controlGroup { get; set; }
        public Calculate calculate { get; set; }
        public Attachment attachment { get; set; }
        public Numbering numbering { get; set; }

        /// <summary>
        /// For a sub-form: saved rows can't be changed, rows can only be added.
        /// </summary>
        public bool justAddRecord { get; set; }
        /// <summary>
        /// What a calculation gives: "digit-control" a number, "milisecond" a time span.
        /// </summary>
        public string _submissionCalcType { get; set; }
        /// <summary>
        /// For an AccessControl: the roles that may edit the row once it is on.
        /// </summary>
        public List<int> accessControlEditRoles { get; set; }
        /// <summary>
        /// 0: saved rows may be changed; 1: once this control holds a value, the row may be
        /// changed or deleted only by the roles in preventEditRoles.
        /// </summary>
        public int preventEditType { get; set; }
        public List<int> preventEditRoles { get; set; }

        /// <summary>
        /// Who may see and edit a control: roles (empty: all) and, in a workflow, the states
        /// (task ids) in which it may be edited (empty: all).
        /// </summary>
        public class ControlAccess
        {
            public List<int> viewRoles { get; set; }
            public List<int> editRoles { get; set; }
            public List<string> editStates { get; set; }
            /// <summary>
            /// A user variable whose first value a new row starts with.
            /// </summary>
            public string defaultUserVariable { get; set; }
        }

        public class Validations
        {
            public bool required { get; set; }
            /// <summary>
            /// No two rows may hold the same value.
            /// </summary>
            public bool unique { get; set; }
            public int maxLength { get; set; }
            /// <summary>
            /// For a number: each new row gets the greatest value so far plus one
            /// (autoIncrementSeed for the first).
            /// </summary>
            public bool autoIncrement { get; set; }
            public long autoIncrementSeed { get; set; } = 1;
        }

        public class ControlGroup
        {
            public List<Control> controls { get; set; }
        }

        public class Calculate
        {
            /// <summary>
            /// The formula, over other controls as [field-N].
            /// </summary>
            public string formula { get; set; }
            public string calculatedValue { get; set; }
        }

        public class Attachment
        {
            public List<UploadFile> uploadList { get; set; }

            /// <summary>
            /// A file of the row: serverDbId is its tbl_Files id once saved; a new one is at
            /// serverPath (an upload in App_Data) until the row is saved.
            /// </summary>
            public class UploadFile
            {
                public int serverDbId { get; set; }
                public string serverPath { get; set; }
                public string fileName { get; set; }
            }
        }

        /// <summary>
        /// Numbers of new rows: template with @counter (the row's number, counted from start,
        /// separately for each combination of the values of the controls in groups), @year,
        /// @month, @day, @username and @field-N.
        /// </summary>
        public class Numbering
        {
            public string template { get; set; } = "@counter";
            public long start { get; set; } = 1;
            public List<string> groups { get; set; }

            /// <summary>
            /// The column that holds the bare counter of the control (named after the control).
            /// </summary>
            public string getCounterFieldName(Control control)
            {
                return control.name + "_counter";
            }
        }

        /// <summary>
        /// Sets the value of controls whose value follows from their own settings: a single
        /// choice of a dropdown, a check box as true/false, and the @today/@now placeholders.
        /// </summary>
        public void CalcValueIfNeeded()
        {
            if (type == (int)ControlType.dropdown && dropdown?.multiSelectDropdown != true && string.IsNullOrEmpty(value) && dropdown?.listValue?.Count > 0)
                value = dropdown.listValue.First();
            if (type == (int)ControlType.checkbox && !string.IsNullOrEmpty(value))
                value = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
            if (value == "@today")
                value = CommonUtils.PersianDateString(DateTime.Now);
            if (value == "@now")
                value = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// The value as it is stored: trimmed, with Persian and Arabic digits as Latin ones for
        /// numbers, dates and times; a dropdown's first choice when it has no value.
        /// </summary>
        public string getValue()
        {
            var v = value;
            if (string.IsNullOrEmpty(v) && dropdown?.listValue?.Count > 0 && dropdown.multiSelectDropdown != true)
                v = dropdown.listValue.First();
            if (v == null)
                return null;
            v = v.Trim();
            if (type == (int)ControlType.number || type == (int)ControlType.DateShamsi || type == (int)ControlType.TimeShamsi
                || type == (int)ControlType.calculate || type == (int)ControlType.reverse_calculate)
                v = LatinDigits(v);
            return v;
        }

        public static string LatinDigits(string text)
        {
            return new string(text.Select(c => c >= '۰' && c <= '۹' ? (char)('0' + c - '۰') : c >= '٠' && c <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
        }

        /// <summary>
        /// Whether the value reads as a number.
        /// </summary>
        public static bool IsNumber(string text)
        {
            return decimal.TryParse(LatinDigits(text ?? ""), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        }
    }
}
