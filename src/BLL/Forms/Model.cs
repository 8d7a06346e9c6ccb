using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process;
using EDMs;

namespace BLL.Forms
{
    /// <summary>
    /// A form's design as kept in tbl_Forms.Detail: its name and controls (which may hold other
    /// controls) and its settings; a row sent to be saved carries the same model with values, and
    /// with the workflow step (process) or the rows picked on a chart (filters) it applies to.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Model
    {
        public string name { get; set; }
        /// <summary>
        /// The form's id (tbl_Forms.Id), set when the design is saved.
        /// </summary>
        public int formId { get; set; }
        public int? packageId { get; set; }
        public List<Control> controls { get; set; } = new List<Control>();

        public ProcessInfo process { get; set; }
        public Filters filters { get; set; }
        public FormInfo formInfo { get; set; }
        /// <summary>
        /// User variables whose values the row keeps (variable) in a column (column).
        /// </summary>
        public List<UserVariable> userVariables { get; set; }
        /// <summary>
        /// Whether the user variables are written again when a row is edited.
        /// </summary>
        public bool userVariablesInEdit { get; set; }
        /// <summary>
        /// Rows pointing at a row of another form (through the form's FormLookup control) may be
        /// saved only by the role whose id the column dynamicAclColumn of the data source
        /// dynamicAclDatasource holds for that row.
        /// </summary>
        public bool dynamicAcl { get; set; }
        public int dynamicAclDatasource { get; set; }
        public string dynamicAclColumn { get; set; }
        /// <summary>
        /// The client's own settings (JSON): createDax with daxIds, data sources to refresh once
        /// a row is saved.
        /// </summary>
        public string clientModel { get; set; }
        public MapTable mapTable { get; set; }
        public List<SmsTrigger> smsTriggers { get; set; }

        /// <summary>
        /// A row sent as a step of a workflow (id, the wrk_Workflows id): its instance (0 for a
        /// new one), the note (hamesh) and whether it goes on to the next step.
        /// </summary>
        public class ProcessInfo
        {
            public int id { get; set; }
            public bool enable { get; set; }
            public long instance { get; set; }
            public string hamesh { get; set; }
            public bool goNext { get; set; }
        }

        public class FormInfo
        {
            /// <summary>
            /// "prevent-save": a row changed by someone else since it was read is not saved.
            /// </summary>
            public string concurrentSave { get; set; }
        }

        public class UserVariable
        {
            public string variable { get; set; }
            public string column { get; set; }
        }

        /// <summary>
        /// A form whose rows are kept in a table of its own choice (tableName, key columnId)
        /// rather than one the program makes; hasSystemColumns tells whether that table has the
        /// columns of who and when. datasources are refreshed when its rows change.
        /// </summary>
        public class MapTable
        {
            public bool enable { get; set; }
            public string tableName { get; set; }
            public string columnId { get; set; }
            public bool hasSystemColumns { get; set; } = true;
            public List<int> datasources { get; set; }
        }

        /// <summary>
        /// The key column of the form's rows.
        /// </summary>
        public string getColumnId()
        {
            return mapTable?.enable == true && !string.IsNullOrEmpty(mapTable.columnId) ? mapTable.columnId : "_id";
        }

        /// <summary>
        /// Drops the cached chart results of the data sources over the form's rows.
        /// </summary>
        public async Task clearCacheIfNeed(LogManager.RouteInfo routeInfo)
        {
            var ids = new List<int>(mapTable?.datasources ?? new List<int>());
            if (formId > 0)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var table = db.tbl_Forms.Where(m => m.Id == formId).Select(m => m.TableName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(table))
                        ids.AddRange(db.tbl_DataSources.Where(m => m.TableName == table).Select(m => (int)m.Id).ToList());
                }
            }
            foreach (var id in ids.Distinct())
                await DataSources.ClearCache(id, routeInfo);
        }

        /// <summary>
        /// The SQL Server type of a control's column; null for controls with no column of their
        /// own (containers, labels, and those kept in sub-tables).
        /// </summary>
        public static string MapTypeToSql(Control control)
        {
            switch ((Control.ControlType)control.type)
            {
                case Control.ControlType.number:
                case Control.ControlType.calculate:
                case Control.ControlType.reverse_calculate:
                    return "FLOAT";
                case Control.ControlType.dropdown:
                    return control.dropdown?.multiSelectDropdown == true ? null : "NVARCHAR(MAX)";
                case Control.ControlType.disable:
                case Control.ControlType.text:
                case Control.ControlType.textarea:
                case Control.ControlType.DateShamsi:
                case Control.ControlType.TimeShamsi:
                case Control.ControlType.checkbox:
                case Control.ControlType.numbering:
                case Control.ControlType.FormLookup:
                case Control.ControlType.AccessControl:
                    return "NVARCHAR(MAX)";
                default:
                    return control.type == -1 ? "INT" : null;
            }
        }

        /// <summary>
        /// The mistakes in the values of the controls the user may edit: required ones left
        /// empty, numbers that aren't, texts over their length, and values already held by
        /// another row of the table where they must be unique; a sub-form's rows are checked too.
        /// </summary>
        public static ValidationResult Validate(string tableName, List<Control> controls, Model model)
        {
            var result = new ValidationResult();
            using (var db = new DashboardAppDataEntities())
                Validate(db, tableName, controls, model, result);
            return result;
        }

        private static void Validate(DashboardAppDataEntities db, string tableName, List<Control> controls, Model model, ValidationResult result)
        {
            foreach (var c in controls.Where(m => m.canEdit && m.canView))
            {
                var caption = c.label ?? c.caption ?? c.name;
                var value = c.getValue();
                if (c.type == (int)Control.ControlType.MultiRowForm)
                {
                    var rows = c.multiRowForm?.rows ?? new List<List<Control>>();
                    if (c.validations?.required == true && rows.Count == 0)
                        result.Add(c.name, "«" + caption + "» باید دست کم یک ردیف داشته باشد");
                    foreach (var row in rows)
                        Validate(db, null, row.SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList(), null, result);
                    continue;
                }
                var empty = c.type == (int)Control.ControlType.Image ? (c.attachment?.uploadList?.Count ?? 0) == 0
                    : c.dropdown?.multiSelectDropdown == true ? (c.dropdown.listValue?.Count ?? 0) == 0
                    : string.IsNullOrEmpty(value);
                if (c.validations?.required == true && empty)
                {
                    result.Add(c.name, "«" + caption + "» را وارد کنید");
                    continue;
                }
                if (string.IsNullOrEmpty(value) || MapTypeToSql(c) == null)
                    continue;
                if (c.type == (int)Control.ControlType.number && !Control.IsNumber(value))
                    result.Add(c.name, "«" + caption + "» باید عدد باشد");
                else if (c.validations?.maxLength > 0 && value.Length > c.validations.maxLength)
                    result.Add(c.name, "«" + caption + "» بیش از " + c.validations.maxLength + " نویسه است");
                else if (c.validations?.unique == true && !string.IsNullOrEmpty(tableName))
                {
                    var idCol = Tables.getColumnIdName(model);
                    var count = db.Database.SqlQuery<int>("SELECT COUNT(*) FROM " + Tables.Q(tableName) + " WHERE " + Tables.Q(c.columnName)
                        + " = @p0 AND [" + idCol + "] <> @p1", value, c.rowId).First();
                    if (count > 0)
                        result.Add(c.name, "«" + caption + "» با مقدار «" + value + "» پیش از این ثبت شده است");
                }
            }
        }

        /// <summary>
        /// The mistakes of the form's pages: a page marked required must have at least one of its
        /// controls filled in.
        /// </summary>
        public static ValidationResult validatePages(string tableName, Model model, List<Control> controls)
        {
            var result = new ValidationResult();
            var sent = controls.GroupBy(m => m.name ?? "").ToDictionary(g => g.Key, g => g.First());
            foreach (var page in Tables.GetAllControls(model).Where(m => m.type == (int)Control.ControlType.page && m.validations?.required == true))
            {
                var filled = Tables.GetAllControls(new Model { controls = page.controls ?? new List<Control>() })
                    .Any(c => sent.TryGetValue(c.name ?? "", out var s) && !string.IsNullOrEmpty(s.getValue()));
                if (!filled)
                    result.Add(page.name, "در صفحه «" + (page.label ?? page.caption ?? page.name) + "» دست کم یک مقدار را وارد کنید");
            }
            return result;
        }
    }
}
