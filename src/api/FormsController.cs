/*
 * Web API controller behind the form builder. It lists forms and packages, loads a form model for
 * display or editing, copies, deletes, saves and publishes forms, links forms to dashboards, and
 * feeds dropdowns and lookups from data sources or from other forms' tables. Most actions first
 * get route info from LogManager and then run a Permissions check that throws before any data is
 * touched. Lookup endpoints follow the same path: they find a control in a form's JSON Detail, map
 * captions to physical column names, build a WHERE fragment as text, and hand it to
 * FormModelHelper. The ad-hoc query action first runs the SQL under SHOWPLAN_XML to learn which
 * tables it touches, and only then executes it on a second connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Web.api
{
    /// <summary>
    /// Each controller instance holds one entity context in db, and most actions read and write
    /// through it; actions that open their own context dispose it when the using block ends.
    /// </summary>
    public class FormsController : ApiController
    {
        /// <summary>
        /// Shared by every action of this instance that doesn't create its own context, and also
        /// passed into helpers such as DeleteForm, getColumnMapFromDb and getBindedValueLookup.
        /// </summary>
        private EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
        public FormsController()
        {
            
        }

        /// <summary>
        /// Lists the contents of one package level. Without q it returns non-trashed Form-scope
        /// packages whose Parent is packageId, or root packages (Parent null or 0) when packageId
        /// is null; with q it matches package names case-insensitively across all levels. Forms are
        /// filtered by PackageId when packageId &gt; 0, otherwise ungrouped forms are returned
        /// (PackageId 0 or null), or every form when all is true. For example, packageId=0 selects
        /// packages with Parent 0 and only ungrouped forms.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult Get(int? packageId = null, string q = null, bool all = false)
        {
            List<EDMs.tbl_Packages> packages = new List<EDMs.tbl_Packages>();
            if (string.IsNullOrEmpty(q))
                packages = db.tbl_Packages.Where(m => m.Scope == (int)BLL.Scope.Form && !m.Trash && (packageId == null ? (m.Parent == null || m.Parent == 0) : m.Parent == packageId)).ToList();
            else
                packages = db.tbl_Packages.Where(m => m.Scope == (int)BLL.Scope.Form && !m.Trash && m.Name.ToLower().Contains(q.ToLower())).ToList();

            var forms = db.tbl_Forms.Where(m => packageId > 0 ? m.PackageId == packageId : (m.PackageId == 0 || m.PackageId == null || all)).ToList();

            var ids = forms.Select(m => m.Id).ToList();
            // Permission entries for every candidate form; a form with no entry here is dropped
            // from the result by the permissions != null filter below.
            var authforms = BLL.Security.Permissions.getObjectPemissions((int)BLL.AccessPermissionObjectType.forms, ids, User.Identity.Name);

            var identity = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            var userDetail = BLL.Security.Users.UsersDetail.Decode(identity.Detail);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);


            // The two single-element arrays only fix the anonymous element types, so that the
            // lists assigned inside the try block below have matching types; Clear then removes
            // the placeholder rows.
            var groups = new[] { new { form = (long?)0, id = (long)0, date = (DateTime?)DateTime.Now, row_count = 0, table_count = 0 } }.GroupBy(m => m.form).ToList();
            var dates = new[] { new { id = (long)0, date = (DateTime?)DateTime.Now, row_count = 0, table_count = 0 } }.ToList();
            groups.Clear();
            dates.Clear();

            // Backup statistics are optional. If anything in this block throws, the exception is
            // swallowed and groups and/or dates stay as the empty lists prepared above, so the
            // listing is still returned.
            try
            {
                // Loads the backups of the listed forms, with their JSON Model, for the counts
                // parsed below.
                var backups = db.tbl_FormBackups.Where(m => ids.Contains((int)m.FormId)).Select(m => new { form = m.FormId, id = m.Id, date = m.Date, Model=m.Model}).ToList();

                // Each backup's Model JSON is read only for row_count and table_count, and the
                // backups are then grouped by form id so each form row can pick up its own
                // history.
                groups = backups.Select(m=> {
                    var counts = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(m.Model, new {row_count=0, table_count=0 });
                    return new { form = m.form, id = m.id, date = m.date, row_count = counts.row_count, table_count = counts.table_count };
                }).ToList()
                .GroupBy(m => m.form).ToList();


                // Backups with neither FormId nor Parent form a global list, parsed the same way
                // and ordered newest first.
                dates = db.tbl_FormBackups.Where(m => m.FormId == null && m.Parent == null)
                    .Select(m => new { id = m.Id, date = m.Date ,Model=m.Model}).ToList()
                    .Select(m=> {
                        var counts = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(m.Model, new {row_count=0, table_count=0 });
                        return new { id= m.id, date= m.date , row_count = counts.row_count, table_count = counts.table_count };
                    }).OrderByDescending(m=>m.date).ToList();
            }
            catch (Exception ex)
            {

            }


            // Builds one row per form the user has permission for. The date is a relative time in
            // the user's language. dsid is the id of the first data source whose TableName equals
            // the form's table, found with one query per form. changes holds that form's backups
            // newest first, or null when it has none.
            var result = forms.Select(m => new
            {
                id = m.Id,
                name = m.Name,
                type = (int)BLL.PackageType.Forms,
                date = BLL.Process.CommonUtils.getTimeDiff(m.EditedDate, null, userDetail.GetLanguage()),
                permissions = authforms.FirstOrDefault(a => a.Id == m.Id),
                dsid = db.tbl_DataSources.Where(d => d.TableName.Equals(m.TableName)).FirstOrDefault()?.Id,
                systemType= m.SystemType ,
                enableView = true,
                changes= groups?.FirstOrDefault(g=> g.Key == m.Id)?.OrderByDescending(g=> g.date)?.ToList() 
            }).Where(m => m.permissions != null).ToList();
            

            // Packages are projected into exactly the same anonymous shape as the form rows (same
            // names, types and order), which is what lets the two lists be assigned to or appended
            // to each other below. changes here takes the first backup group, whichever form it
            // belongs to.
            var parents = packages.Select(m => new
            {
                id = m.Id,
                name = m.Name,
                type = 1,
                date = "",
                permissions = new BLL.Security.Permissions.ObjectPemission(),
                dsid = (long?)0 ,
                systemType= 0,
                enableView = true,
                changes = groups?.FirstOrDefault()?.ToList()
            }).ToList();

            // With all=true only form rows are returned and package rows are dropped; otherwise
            // packages come first, followed by forms.
            if (all)
            {
                parents = result;
            }
            else
            {
                parents.AddRange(result);
            }

            // The breadcrumb path is requested only when a package is open; the root level gets an
            // empty list.
            var parentsPath = packageId == null ? new List<EDMs.tbl_Packages>() : BLL.Process.Packages.getParentsPath(packageId);
            // kpi is 1 or 0 from the license's Forms flag, and formLookups carries the license's
            // SecurityCert value unchanged.
            return Ok(new
            {
                packages = parentsPath,
                forms = parents,
                dates = dates,
                kpi= BLL.ApplicationLicense.ClientLicenseManager.GetInstance(false).License.Forms ? 1 :0,
                formLookups = BLL.ApplicationLicense.ClientLicenseManager.GetInstance(false).License.SecurityCert
            });
        }

        /// <summary>
        /// Request body for the query action; query holds raw SQL text.
        /// </summary>
        public class QueryModel
        {
            public string query { get; set; }
        }

        /// <summary>
        /// Runs a user-supplied SQL statement and returns its columns and rows. It needs the
        /// AllowToAccessToForms functional permission, and the statement is first planned by
        /// getTables. Any referenced table whose name starts with [tbl_, [security_ or [kpi_
        /// rejects the request with a user error before anything executes. m[2] is the Table
        /// capture; showplan writes names in brackets, so the pattern anchors on "[".
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<object> query(Web.api.FormsController.QueryModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            List<List<string>> tables = await getTables(model.query);
            if (tables.Any(m => Regex.IsMatch(m[2], @"^\[(tbl_|security_|kpi_).*")))
            {
                throw new BLL.Process.UserErrorException("دسترسی به جداول غیر مجاز");
            }

            // Starts from the application's connection string but replaces the user id and
            // password, so execution uses a different login from the planning connection in
            // getTables.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(db.Database.Connection.ConnectionString);
            builder.UserID = "reader";
            builder.Password = "<reader-password>";

            using (SqlConnection con = new SqlConnection(builder.ConnectionString))
            {
                await con.OpenAsync();

                // The statement text runs unchanged. The whole result is buffered into a
                // DataTable, then reshaped into column descriptors (name plus getTypeName label)
                // and rows as object arrays.
                SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = model.query;

                DataTable dataTable = new DataTable();
                using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    dataTable.Load(reader);
                }

                return new
                {
                    columns = dataTable.Columns.Cast<DataColumn>().Select(m => new { Value = m.ColumnName, Type = getTypeName(m.DataType) }).ToList(),
                    Rows = dataTable.Rows.Cast<DataRow>().Select(m => m.ItemArray).ToList()
                };
            }

        }

        /// <summary>
        /// Finds the tables a statement would touch without executing it. SET SHOWPLAN_XML ON makes
        /// later statements on the same session return their estimated plan XML instead of running.
        /// The reader loop keeps column 0 of the first row of each result set, so the value left at
        /// the end comes from the last result set that had a row.
        /// </summary>
        private async Task<List<List<string>>> getTables(string query)
        {
            using (SqlConnection con = new SqlConnection(db.Database.Connection.ConnectionString))
            {
                await con.OpenAsync();
                SqlCommand command = con.CreateCommand();
                command.CommandText = "SET SHOWPLAN_XML ON;";
                command.ExecuteNonQuery();

                string result = null;
                command.CommandText = query;
                using (SqlDataReader rdr = command.ExecuteReader())
                {
                    object value = null;
                    do
                    {
                        if (rdr.Read())
                        {
                            value = rdr.GetValue(0);
                        }
                    } while (rdr.NextResult());

                    if (value != null)
                    {
                        result = value as string;
                    }
                    rdr.Close();
                }

                var tables = new List<List<string>>();
                // Replace is used only for its callback: each <Object ...>...</Object> element
                // (matched lazily, across line breaks) adds a [Database, Schema, Table] list, and
                // the string that Replace returns is discarded. A table referenced twice gives two
                // entries. When an element has no Table attribute, the failed match still yields
                // three empty strings.
                var regT = new Regex(@"<Object(([\r\n]|.)*?)</Object>");
                regT.Replace(result, m =>
                {
                    var list = new Regex("Database=\"([^\"]*?)\" Schema=\"([^\"]*?)\" Table=\"([^\"]*?)\"").Match(m.Value).Groups.Cast<Group>().Skip(1).Select(mx => mx.Value).ToList();
                    tables.Add(list);
                    return "";
                });

                return tables;
            }
        }

        /// <summary>
        /// Maps CLR column types to the three labels the client understands. All numeric types
        /// listed (int, long, decimal, float) become "int", bool becomes "bool", and every other
        /// type, including DateTime and double, falls back to "string".
        /// </summary>
        private string getTypeName(Type dataType)
        {
            if (dataType == typeof(string))
                return "string";
            else if (dataType == typeof(int))
                return "int";
            else if (dataType == typeof(long))
                return "int";
            else if (dataType == typeof(decimal))
                return "int";
            else if (dataType == typeof(float))
                return "int";
            else if (dataType == typeof(bool))
                return "bool";
            else
                return "string";
        }


        /// <summary>
        /// Loads one form for viewing or editing after a View permission check. System forms
        /// (SystemType != 0) can't be opened from the editor. When process &gt; 0, the workflow's
        /// model is parsed and its next state is computed from the start, with an empty control
        /// list and the user's role ids; the resulting access info then feeds checkAccessControl
        /// together with roles and user properties. setValue then fills the controls.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult Get(int id, bool fromEditor = false, int process = 0)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);
            var form = db.tbl_Forms.Find(id);
            var identity = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            var roleIds = identity.security_Roles.Select(m => m.Id).ToList();
            if (form.SystemType != 0 && fromEditor)
            {
                throw new BLL.Process.UserErrorException("امکان ویرایش فرم‌های سیستمی وجود ندارد");
            }

            BLL.Workflow.WorkflowHelper.WorkflowAccessModelInfo workflowAccess = null;
            if (process > 0)
            {
                var workflow = db.wrk_Workflows.FirstOrDefault(m => m.Id == process);
                var model = BLL.Workflow.ProcessModel.Parse(workflow?.Model);
                var element = BLL.Workflow.WorkflowHelper.getModelElements(model?.xml);
                var next = BLL.Workflow.WorkflowHelper.getNextState(element, model, null, new List<BLL.Forms.Control>(), roleIds);
                workflowAccess = BLL.Workflow.WorkflowHelper.getAccess(db, model, next, identity, 0);
            }

            var formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            var controls = BLL.Forms.Tables.GetAllControls(formModel).ToList();
            var userProps = BLL.Security.Users.GetUserProperties(identity, true);
            BLL.Forms.FormModelHelper.checkAccessControl(controls, roleIds, fromEditor, userProps
                , formModel, false, null, workflowAccess, 1);
            BLL.Forms.FormModelHelper.setValue(controls, form, fromEditor);

            if (!fromEditor)
            {
                // Outside the editor, each multi-row control keeps its first row as emptyRow, a
                // template for adding rows, and its rows are cleared so the client starts with
                // none.
                controls.Where(m => m.type == (int)BLL.Forms.Control.ControlType.MultiRowForm).ToList().ForEach(m =>
                {
                    m.multiRowForm.emptyRow = m.multiRowForm?.rows?.FirstOrDefault();
                    m.multiRowForm?.rows?.Clear();
                });
            }

            // These three checks return booleans instead of throwing, so the client can enable or
            // disable edit, delete and copy for this form.
            var access_edit = BLL.Security.Permissions.HasPermissionForAction((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.EditData, identity.Username);
            var access_delete = BLL.Security.Permissions.HasPermissionForAction((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.DeleteData, identity.Username);
            var access_copy = BLL.Security.Permissions.HasPermissionForAction((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.CopyData, identity.Username);

            // proccessInfo always describes the starting step (state 0, step 1); showNext is null
            // when no process id was given.
            return Ok(new
            {
                type = (int)BLL.PackageType.Forms,
                model = formModel,
                access_edit = access_edit,
                access_delete = access_delete,
                access_copy = access_copy,
                url = form.UrlName,
                publish = form.Publish,
                signInfo = BLL.Security.Integrity.Instance.CheckSign(form, routeInfo),
                proccessInfo = new
                {
                    isProcess = process > 0,
                    state = 0,
                    stateText = "شروع",
                    step=1,
                    showNext = workflowAccess?.showNext
                }
            });
        }

        /// <summary>
        /// Requires Delete permission on the form; DeleteForm does the removal through this
        /// controller's shared context.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void Delete(int id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.Delete, User.Identity.Name, routeInfo);
            BLL.Forms.Tables.DeleteForm(id, routeInfo, db);
        }

        /// <summary>
        /// Duplicates a form. It needs View on the source form plus the form-management functional
        /// permission, and system forms are refused. The deserialized model gets a fixed prefix on
        /// its name and is passed to SaveForm with id 0; the id SaveForm returns is sent back as
        /// the copy's id.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult copy(int id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToFormManagement, User.Identity.Name, routeInfo);
            var form = db.tbl_Forms.Find(id);

            if (form.SystemType != 0)
            {
                throw new BLL.Process.UserErrorException("امکان ویرایش فرم‌های سیستمی وجود ندارد");
            }

            var formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            formModel.name = "تکرار " + formModel.name;
            var formId = BLL.Forms.Tables.SaveForm(0, formModel, routeInfo, workflowId: 0);

            return Ok(new { id = formId, name = formModel.name });
        }

        /// <summary>
        /// Links forms to a dashboard menu. A null or empty list returns null before any check. It
        /// then needs View on every listed form and Edit on the dashboard. Only links that don't
        /// exist yet are inserted, and Except also removes duplicates: forms [3,5,5] with 3 already
        /// linked inserts one row for 5. The response echoes the request list as sent.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult AddFormToDashboard(int id, [FromBody] List<int> forms)
        {
            if (forms == null || forms.Count == 0)
            {
                return null;
            }

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, forms, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.dashboard, id, (int)BLL.AccessPermissionAction.Edit, User.Identity.Name, routeInfo);
            var existIds = db.tbl_Menu_Form.Where(m => m.MenuId == id && forms.Contains(m.FormId)).Select(m => m.FormId).ToList();

            foreach (var item in forms.Except(existIds).ToList())
            {
                var menuForm = new EDMs.tbl_Menu_Form();
                menuForm.MenuId = id;
                menuForm.FormId = item;
                db.tbl_Menu_Form.Add(menuForm);
            }

            db.SaveChanges();

            return Ok(new { ids = forms, menu = id });
        }

        /// <summary>
        /// Removes the menu links for the given forms after the same checks as AddFormToDashboard;
        /// ids that aren't linked are ignored.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult deleteFormFromDashboard(int id, [FromBody] List<int> forms)
        {
            if (forms == null || forms.Count == 0)
            {
                return null;
            }

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, forms, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.dashboard, id, (int)BLL.AccessPermissionAction.Edit, User.Identity.Name, routeInfo);
            var menuForms = db.tbl_Menu_Form.Where(m => m.MenuId == id && forms.Contains(m.FormId)).ToList();
            db.tbl_Menu_Form.RemoveRange(menuForms);
            db.SaveChanges();
            return Ok(new { ids = forms, menu = id });
        }

        /// <summary>
        /// Passes the posted model to SaveForm under the given id, with workflowId 0, and returns
        /// the form id it produces.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Save(int id, [FromBody] BLL.Forms.Model model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            var formId = BLL.Forms.Tables.SaveForm(id, model, routeInfo, workflowId: 0);
            return Ok(formId);
        }


        /// <summary>
        /// Dropdown data straight from a data source id. int.Parse throws on a non-numeric id. The
        /// label column falls back to the key column when empty. Both are mapped from caption to
        /// column name through getColumnName and quoted, so prepareListFromDatasource receives
        /// names it can pass through as they are when they contain "[".
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetDropDownData(string datasourceId, string remoteColumnKey, string remoteColumnLabel, string query)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var datasource = db.tbl_DataSources.Find(int.Parse(datasourceId));
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, datasource.Id, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);
            remoteColumnLabel = BLL.Process.DataSource.TableStore.Quote(getColumnName(db, datasource, string.IsNullOrEmpty(remoteColumnLabel) ? remoteColumnKey : remoteColumnLabel));
            remoteColumnKey = BLL.Process.DataSource.TableStore.Quote(getColumnName(db, datasource, remoteColumnKey));
            var result = prepareListFromDatasource(datasource, remoteColumnKey, remoteColumnLabel, query);
            return Ok(new { value = result });
        }

        /// <summary>
        /// For system data sources (SystemType != 0), translates a control caption into the
        /// physical column name. It uses the first form whose TableName is contained in the data
        /// source's table name, and returns the caption unchanged when no control matches.
        /// Non-system sources always get the caption back.
        /// </summary>
        private static string getColumnName(EDMs.DashboardAppDataEntities db, EDMs.tbl_DataSources datasource, string caption)
        {
            if (datasource.SystemType != 0)
            {
                var form = db.tbl_Forms.FirstOrDefault(m => datasource.TableName.Contains(m.TableName));
                var frmodel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form?.Detail);
                var control = BLL.Forms.FormModelHelper.FindControlByCaption(BLL.Forms.Tables.GetAllControls(frmodel).ToList(), caption);
                return control?.columnName ?? caption;
            }

            return caption;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside an N'...' literal; O'Neil becomes
        /// O''Neil, and null stays null.
        /// </summary>
        private static string sqlEscape(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Shared back end of the dropdown and lookup endpoints. It re-checks the forms functional
        /// permission and defaults the label to the key. Names without "[" are treated as captions
        /// and resolved and quoted; names containing "[" (already quoted, or formulas) pass
        /// through. The id column is built from the data source id, so data source 42 gives
        /// "[id42]". where and sqlParams go to getDataFromLocalTables unchanged.
        /// </summary>
        private List<BLL.Forms.LabelValue> prepareListFromDatasource(EDMs.tbl_DataSources datasource, string remoteColumnKey, string remoteColumnLabel, string query, string where = null, List<SqlParameter> sqlParams = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var dt = db.tbl_Forms.FirstOrDefault(m => datasource.TableName.Contains(m.TableName));

            if (string.IsNullOrEmpty(remoteColumnLabel))
            {
                remoteColumnLabel = remoteColumnKey;
            }

            if (!remoteColumnKey.Contains("["))
            {
                remoteColumnKey = BLL.Process.DataSource.TableStore.Quote(getColumnName(db, datasource, remoteColumnKey));
            }
            if (!remoteColumnLabel.Contains("["))
            {
                remoteColumnLabel = BLL.Process.DataSource.TableStore.Quote(getColumnName(db, datasource, remoteColumnLabel));
            }

            if (string.IsNullOrEmpty(remoteColumnLabel))
            {
                remoteColumnLabel = remoteColumnKey;
            }

            return BLL.Forms.FormModelHelper.getDataFromLocalTables(datasource.TableName, remoteColumnKey, remoteColumnLabel, query: query, where: where
                , idCol: "[id" + datasource.Id + "]", createFormula: false, suffix: "_id" , search :false , sqlParams: sqlParams);
        }

        /// <summary>
        /// Dropdown data for a named control on a form. It needs the forms functional permission
        /// plus View on the form, and throws when the form or control is missing. The data source
        /// comes from the control's remoteDatasource value. Each filter that has a sourceField
        /// becomes one condition, and the conditions are joined with " and ".
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetDropDownData(int id, string name, string query, [FromUri] List<BLL.Forms.FilterRow> filters)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, id, (int)BLL.AccessPermissionAction.View, User.Identity.Name, routeInfo);

            var form = db.tbl_Forms.Find(id);

            if (form == null)
            {
                throw (new Exception("Id is invalid."));
            }

            var frmodel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            var control = BLL.Forms.FormModelHelper.FindControl(BLL.Forms.Tables.GetAllControls(frmodel).ToList(), name);

            if (control == null)
            {
                throw (new Exception("name is invalid."));
            }

            var datasource = db.tbl_DataSources.Find(int.Parse(control.dropdown.remoteDatasource.value));

            var identity = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            var props = BLL.Security.Users.GetUserProperties(identity, true);

            var where = "";
            if (filters != null)
            {

                var filter = filters.Where(m => m.sourceField != null).Select(m =>
                {
                    // sourceField is quoted unless it equals the fixed marker compared on the next
                    // line, in which case the raw sourceFieldFormula is used as the left-hand
                    // side.
                    var sourceField = BLL.Process.DataSource.TableStore.Quote(m.sourceField);
                    if(m.sourceField == "سفارشی...")
                    {
                        sourceField = m.sourceFieldFormula;
                    }
                    var value = sqlEscape(m.controlValue);
                    // Type 3 filters on a user property. A missing or null property yields "1<>1",
                    // so no rows match. An empty list yields "1=1", so there is no restriction.
                    // Otherwise an IN list is built: values a and b give " col IN (N'a', N'b')".
                    if (m.type == 3)
                    {
                        var userProp = props.FirstOrDefault(p => p.Key == m.staticValue);
                        if (userProp?.Value == null)
                        {
                            return "1<>1";
                        }

                        if (userProp?.Value?.Count == 0)
                        {
                            return "1=1";
                        }

                        return $" {sourceField} IN ({string.Join(", ", userProp.Value.Select(v => $"N'{sqlEscape(v)}'").ToList())})";
                    }
                    // Type 1 compares against the filter's static value; every other type compares
                    // against the escaped control value, and brackets are added only when the
                    // field has none, e.g. "[City] = N'Rome'".
                    if (m.type == 1)
                    {
                        return $" {sourceField} = N'{sqlEscape(m.staticValue)}'";
                    }

                    if (!sourceField.Contains("["))
                    {
                        return "[" + sourceField + "] = N'" + value + "'";
                    }
                    else
                    {
                        return sourceField + " = N'" + value + "'";
                    }

                }).ToList();

                where = string.Join(" and ", filter);
            }

            // Key and label may be captions or custom formulas; prepareListFromDatasource resolves
            // the ones that contain no "[".
            var remoteColumnLabel = getRemoteColumnFormula(control.dropdown, "label");
            var remoteColumnKey = getRemoteColumnFormula(control.dropdown, "key");
            
            var result = prepareListFromDatasource(datasource, remoteColumnKey, remoteColumnLabel, query, where: where); 


            return Ok(new { value = result });
        }

        /// <summary>
        /// Returns the key or label column of a dropdown. When the chosen column equals the fixed
        /// marker string, the matching ...Formula field is returned instead; for example, a marker
        /// label with remoteColumnLabelFormula "[a]+[b]" returns "[a]+[b]". Any part other than
        /// "label" or "key" returns remoteColumnKey.
        /// </summary>
        public static string getRemoteColumnFormula(BLL.Forms.DropDown dropdown, string part)
        {
            var formula = dropdown.remoteColumnKey;
            if (part == "label")
            {
                formula = dropdown.remoteColumnLabel;
                if (formula == "سفارشی...")
                {
                    formula = dropdown.remoteColumnLabelFormula;
                }
            }
            if (part == "key")
            {
                formula = dropdown.remoteColumnKey;
                if (formula == "سفارشی...")
                {
                    formula = dropdown.remoteColumnKeyFormula;
                }
            }

            return formula;
        }

        /// <summary>
        /// Resolves the labels of already-selected dropdown values. For a system data source, the
        /// table name is cut back to its forms_data_&lt;digits&gt;_&lt;text&gt; prefix, so
        /// "forms_data_12_abc-x" becomes "forms_data_12_abc". The form with that table maps the key
        /// and label captions to column names, which are null when no control matches.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetDropDownDataDefault(int id, string name, [FromUri] List<string> values)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var form = db.tbl_Forms.Find(id);

            if (form == null)
            {
                throw (new Exception("Id is invalid."));
            }

            var frmodel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            var control = BLL.Forms.FormModelHelper.FindControl(BLL.Forms.Tables.GetAllControls(frmodel).ToList(), name);

            if (control == null)
            {
                throw (new Exception("name is invalid."));
            }

            var datasource = db.tbl_DataSources.Find(int.Parse(control.dropdown.remoteDatasource.value));
            
            
            var remoteColumnKey = control.dropdown.remoteColumnKey;
            var remoteColumnLabel = control.dropdown.remoteColumnLabel;

            if (datasource.SystemType != 0)
            {
                var tname = Regex.Replace(datasource.TableName, @"(forms_data_\d+_[^-]*).*", "$1");
                var rform = db.tbl_Forms.FirstOrDefault(m => m.TableName.Equals(tname));
                if (rform != null)
                {
                    var control_form = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(rform?.Detail);
                    var control_key = BLL.Forms.FormModelHelper.FindControlByCaption(BLL.Forms.Tables.GetAllControls(control_form).ToList(), control.dropdown.remoteColumnKey);
                    var control_label = BLL.Forms.FormModelHelper.FindControlByCaption(BLL.Forms.Tables.GetAllControls(control_form).ToList(), control.dropdown.remoteColumnLabel);

                    remoteColumnKey = control_key?.columnName;
                    remoteColumnLabel = control_label?.columnName;
                }
                
            }

            var remoteColumnLabel2 = getRemoteColumnFormula(control.dropdown, "label");
            var remoteColumnKey2 = getRemoteColumnFormula(control.dropdown, "key");

            // A custom formula overrides the mapped key or label, and the flags record that so the
            // key isn't wrapped in brackets below.
            var isKeyFormula = false;
            if(control.dropdown.remoteColumnKey == "سفارشی...")
            {
                remoteColumnKey = remoteColumnKey2;
                isKeyFormula = true;
            }

            var isLabelFormula = false;
            if (control.dropdown.remoteColumnLabel == "سفارشی...")
            {
                remoteColumnLabel = remoteColumnLabel2;
                isLabelFormula = true;
            }

            // Restricts rows to the requested values: key column c3 with values ["1","2"] gives
            // "[c3] In (N'1', N'2')". With no values the where stays empty.
            string where = "";
            if (values != null && values.Count> 0) {
                var columnKey = remoteColumnKey;
                if (!isKeyFormula)
                {
                    columnKey = $"[{columnKey}]";
                }
                where = string.Format("{0} In (N'{1}')", columnKey, string.Join("', N'", values.Select(v => sqlEscape(v))));
            }

            // The unmapped key and label (captions or formulas) are passed here and resolved
            // inside prepareListFromDatasource; the mapped remoteColumnKey is used only for the
            // where clause above.
            var result = prepareListFromDatasource(datasource, remoteColumnKey2, remoteColumnLabel2, "", where: where); 


            return Ok(new { value = result });
        }

        /// <summary>
        /// Looks up a result field for a key value from either a form or a data source. It returns
        /// null for a null model, an id of 0, no values, or any type other than "form" or
        /// "datasource"; a null tableLookup also ends at the final null. The form branch uses its
        /// own context, disposed at the end of the using block, and reads only the first value.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<List<BLL.Forms.LabelValue>> getTableLookup(TableLookupModel model, CancellationToken cancellationToken)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);

            if (model == null || model.tableLookup?.id == 0 || model.values == null || model.values.Count == 0)
            {
                return null;
            }

            if (model.tableLookup?.type?.Equals("form") == true)
            {
                using (EDMs.DashboardAppDataEntities db1 = new EDMs.DashboardAppDataEntities())
                {
                    var form = db1.tbl_Forms.Find(model.tableLookup?.id);
                    var datasource = db1.tbl_DataSources.Where(m => m.TableName == form.TableName).FirstOrDefault();

                    var frmodel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
                    var columnIdName = BLL.Forms.Tables.getColumnIdName(frmodel);
                    var resultControl = BLL.Forms.Tables.GetAllControls(frmodel).ToList().FirstOrDefault(m => m.columnName == model.tableLookup.resultField );
                    var resultField = model.tableLookup?.resultField;

                    var isFormula = false;
                    // For a custom result formula, the value is computed through the chart engine.
                    // A one-hierarchy chart model uses the formula and filters on the form's id
                    // column equal to the first value. The "fields" property of the anonymous
                    // result is read by reflection and round-tripped through JSON into Key/Value
                    // pairs, and each Value becomes both label and value.
                    if (resultField == "سفارشی...")
                    {
                        isFormula = true;
                        resultField = model.tableLookup?.resultFieldFormula;

                        BLL.Process.UserControlModel chartModel = new BLL.Process.UserControlModel()
                        {
                            ChartInfo = new BLL.Process.ChartInfo()
                            {
                                Hierarchies = new List<BLL.Process.HierarchyInfo>()
                                {
                                    new BLL.Process.HierarchyInfo()
                                        {
                                            formula=resultField ,
                                            sortFormula=resultField ,
                                            sortKey=resultField  ,
                                            UniqueName = "*"
                                        }
                                },
                                Where = new List<BLL.Process.HierarchyInfo>() {
                                        new BLL.Process.HierarchyInfo()
                                        {
                                            formula=$"[id{datasource.Id}].[{columnIdName}]" ,
                                            Members = new List<string>() {model.values?.FirstOrDefault()}
                                        }
                                },
                                Detail = "{}",
                                DataSourceId = (int)datasource.Id
                            }
                        };

                        var kpi = await ChartDataController.GetColumnMembers_impl(chartModel , cancellationToken, User.Identity.Name, routeInfo);

                        object fields = kpi.GetType().GetProperty("fields").GetValue(kpi, null);

                        var objects = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(Newtonsoft.Json.JsonConvert.SerializeObject(fields), new[] { new { Key = "", Value = "" } });


                        return objects.Select(m => new BLL.Forms.LabelValue() { label = m.Value, value = m.Value }).ToList();
                    }

                    // Without a formula, rows are read where the id column equals the first value.
                    // When the result control is a role dropdown, the stored values are parsed as
                    // ints and replaced by role names.
                    var datalist = BLL.Forms.FormModelHelper.getDataFromLocalTables(form.TableName, resultField, resultField
                        , query: null
                        , where: $"[{columnIdName}] = N'" + sqlEscape(model.values?.FirstOrDefault()) + "'"
                        , suffix: columnIdName, idCol: "", createFormula: true, search: true);

                    if (resultControl?.type == (int)BLL.Forms.Control.ControlType.dropdown)
                    {
                        if (resultControl?.dropdown.isRole == true)
                        {
                            List<int> ids = datalist.Select(m => int.Parse(m.value)).ToList();
                            datalist = db1.security_Roles.Where(m => ids.Contains(m.Id)).Select(m => new BLL.Forms.LabelValue() { label = m.RoleName, value = m.Id + "" }).ToList();
                        }
                    }


                    // The form is loaded again and queried on the "[_id]" column. Unless a custom
                    // formula is set, the result field's column is wrapped in brackets as the
                    // formula, and the list getList builds from that is returned.
                    var fm = db1.tbl_Forms.Find(model.tableLookup?.id);
                    var formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(fm.Detail);
                    var columnIdName2 = "[_id]";
                    var formula = model.tableLookup?.resultFieldFormula;

                    if (!isFormula || string.IsNullOrEmpty(formula))
                    {
                        var control = BLL.Forms.Tables.GetAllControls(formModel).ToList().FirstOrDefault(m => m.columnName == model.tableLookup?.resultField);
                        formula = $"[{control.columnName}]";
                    }

                    
                    var where = new List<string>();
                    where.Add(columnIdName2 + " = N'" + sqlEscape(model.values?.FirstOrDefault()) + "'");

                    return this.getList(fm, db1, where, formModel, formula, null);
                }
            }
            else if (model.tableLookup?.type?.Equals("datasource") == true)
            {
                // The lookup column comes from lookupField through getColumnName. A resolved name
                // containing "[" is used as it is; otherwise it is prefixed with the data source
                // alias, e.g. "[id7].[code]".
                EDMs.tbl_DataSources datasource = db.tbl_DataSources.Find(model.tableLookup?.id);
                var tableSource = getColumnName(db, datasource, model.tableLookup?.lookupField);
                var tableName = $"[id{model.tableLookup?.id}]." + BLL.Process.DataSource.TableStore.Quote(tableSource);
                if (tableSource.Contains("["))
                {
                    tableName = tableSource;
                }

                // Values are bound as NVarChar parameters rather than inlined. The Select lambda
                // appends each placeholder while ToList runs, so values ["a","b"] give
                // "[id7].[code] in (@w0, @w1)" by the time the closing bracket is added.
                string where = $@"{tableName} in (";
                var sqlParams = model.values.Select((m, i) =>
                 {
                     where += (i > 0 ? ", " : "") + "@w" + i;
                     return new SqlParameter("w" + i, SqlDbType.NVarChar)
                     {
                         Value = m
                     };
                 }).ToList();

                where += ")";

                // The same field, or its custom formula, serves as both key and label of the
                // returned list.
                var resultFieldName = model.tableLookup?.resultField;
                if (resultFieldName == "سفارشی...")
                {
                    resultFieldName = model.tableLookup?.resultFieldFormula;
                }

                return prepareListFromDatasource(datasource, resultFieldName, resultFieldName, "", where, sqlParams);
            }

            return null;
        }


        /// <summary>
        /// Computes the bound values a form-lookup control would show for a given key. Multi-row
        /// controls are expanded into the controls of their first row so nested names can be found
        /// by name. The value is set as text, and getBindedValueLookup fills
        /// keyControlsBindedValue.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult getFormLookupBindValue(int id, string name, int value)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var form = db.tbl_Forms.Find(id);
            var formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            var control = BLL.Forms.Tables.GetAllControls(formModel).SelectMany(m =>
            {
                if (m.type != (int)BLL.Forms.Control.ControlType.MultiRowForm)
                    return new List<BLL.Forms.Control>() { m };
                else
                {
                    return m.multiRowForm.getFirstRow();
                }
            }).FirstOrDefault(m => m.name == name);
            control.value = value + "";
            BLL.Forms.FormModelHelper.getBindedValueLookup(db, control);
            return Ok(new { values = control.formLookup.keyControlsBindedValue });
        }

        /// <summary>
        /// Lists distinct values of one control's column for autocomplete. The column is the
        /// control's columnName, or its name when that is empty. For a FormLookup control it is the
        /// lookup's keyFormula, or else the bracketed column of its first key control. Rows are
        /// read from the lookup's target form, and filters are converted by getFilter against that
        /// form's column map.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult getFormColumnData(int id, string name, string query, [FromUri] List<BLL.Forms.LabelValue> others, [FromUri] List<BLL.Forms.FilterRow> filters)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var form = db.tbl_Forms.Find(id);
            var formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
            var control = BLL.Forms.Tables.GetAllControls(formModel).SelectMany(m =>
            {
                if (m.type != (int)BLL.Forms.Control.ControlType.MultiRowForm)
                    return new List<BLL.Forms.Control>() { m };
                else
                {
                    return m.multiRowForm.getFirstRow();
                }
            }).FirstOrDefault(m => m.name == name);

            var columnName = string.IsNullOrEmpty(control.columnName) ? control.name : control.columnName;

            if (control.type == (int)BLL.Forms.Control.ControlType.FormLookup)
            {
                BLL.Forms.FormLookup formLookup = control.formLookup;
                columnName = formLookup?.keyFormula;

                if (string.IsNullOrEmpty(columnName))
                {
                    var selectedName = formLookup?.keyControls.FirstOrDefault();
                    var keyControl = BLL.Forms.Tables.GetAllControls(formModel).FirstOrDefault(m => m.name == selectedName);
                    columnName = $"[{keyControl.columnName}]";
                }
            }

            var form_lookup = db.tbl_Forms.Find(control.formLookup.form);
            var model_lookup = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form_lookup.Detail);
            var map = BLL.Forms.FormModelHelper.getColumnMapFromDb(form_lookup, db);

            var where = new List<string>();
            if (filters != null)
            {
                var Query = filters.Where(m => m.sourceField != null).Select(m => getFilter(m, map)).ToList();
                where.AddRange(Query);
            }

            var result = getList(form_lookup, db, where , model_lookup, columnName, query);

            return Ok(new { value = result });
        }

        /// <summary>
        /// Drops null or empty conditions, such as getFilter's "no restriction" result, and queries
        /// the form's table using its id column and the column map from the database.
        /// </summary>
        private List<BLL.Forms.LabelValue> getList(EDMs.tbl_Forms form, EDMs.DashboardAppDataEntities db, List<string> where, BLL.Forms.Model model, string formula, string query)
        {
            var map = BLL.Forms.FormModelHelper.getColumnMapFromDb(form, db);
            where = where?.Where(m => !string.IsNullOrEmpty(m)).ToList();
            var columnIdName = BLL.Forms.Tables.getColumnIdName(model);
            return BLL.Forms.FormModelHelper.getList(form.TableName, formula, query: query, where: where, idCol: columnIdName, createFormula: false, base_map: map, form_model: model);
        }


        /// <summary>
        /// Publish request: id is the form, name the desired URL (random when empty), and publish
        /// turns sharing on or off.
        /// </summary>
        public class PublisModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public bool publish { get; set; }
        }

        /// <summary>
        /// Lookup request. The form branch of getTableLookup uses only the first entry of values,
        /// while the datasource branch binds all of them.
        /// </summary>
        public class TableLookupModel
        {
            public BLL.Forms.TableLookup tableLookup { get; set; }
            public List<string> values { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Shares a form at a public URL. It needs the ShareDashboard license module and Edit on
        /// the form, and uses its own context in place of the shared field. Each user has at most
        /// one record per form. Runs of whitespace in the name become underscores ("My  form"
        /// becomes "My_form"), and a name taken by another form gets _1, _2 and so on appended.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult publish(PublisModel model)
        {
            if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance(false).License.ShareDashboard)
            {
                throw new Exception("ماژول انتشار عمومی داشبورد باید به برنامه اضافه شود");
            }

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.AccessPermissionObjectType.forms, model.id, (int)BLL.AccessPermissionAction.Edit, User.Identity.Name, routeInfo);
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                
                var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                var publish = db.tbl_PublishForm.FirstOrDefault(m => m.UserId == user.Id && m.FormId == model.id);

                var url = (string.IsNullOrEmpty(model.name)) ?
                    BLL.Process.CommonUtils.RandomString(12, true, true, false) : Regex.Replace(model.name , @"\s+", "_");

                var original = url;
                int i = 1;

                while (db.tbl_PublishForm.Any(m => m.Url == url && m.FormId != model.id))
                {
                    url = original + "_" + i++ ;
                }

                // Publishing creates the record if needed, sets its URL, creates an alternate
                // system user for the share, and enables it. Unpublishing disables the record and
                // deletes that user. Asking to unpublish with no record returns a null url.
                if (model.publish)
                {
                    if (publish == null)
                    {
                        publish = new EDMs.tbl_PublishForm();
                        publish.FormId = model.id;
                        publish.UserId = user.Id;
                        db.tbl_PublishForm.Add(publish);
                    }

                    publish.Url = url;

                    var iden = BLL.Process.DashboardPublishHelper.createAlternateuser(model.id , user.Id , (int) BLL.PackageType.Forms);
                    publish.AlternateSystemUser = iden.Id;
                    publish.Enable = true;
                    db.SaveChanges();
                    return Ok(new { url = publish.Url, publish = model.publish, id = model.id });
                }
                else if(model.publish == false && publish != null)
                {
                   
                    publish.Enable = false;
                    BLL.Security.Users.DeleteUser(publish.AlternateSystemUser ?? 0);
                    publish.AlternateSystemUser = null;
                    db.SaveChanges();
                    BLL.Process.DashboardPublishHelper.removeAlternateUser(publish.AlternateSystemUser);
                    return Ok(new { url = publish.Url, publish = model.publish, id = model.id });
                }
                
                return Ok(new { url = publish?.Url, publish = model.publish, id = model.id });
            }
        }

        /// <summary>
        /// Finds row ids of a form matching label/value pairs. Each label is mapped to its column,
        /// and map.First throws when a label is unknown. Pairs with empty values are skipped, so
        /// "Code"="A1" gives "[c5] = N'A1'" if Code maps to c5. When no condition remains, the
        /// response is an empty Ok; otherwise it is the matching id values.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult getFormLookupIds(int id, [FromBody] List<BLL.Forms.LabelValue> others)
        {
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.FunctionalPermissionType.AllowToAccessToForms, User.Identity.Name, routeInfo);
            var map = BLL.Forms.FormModelHelper.getColumnMapFromDb(form, db);
            string where = "";
            if (others != null)
            {
                where = string.Join(" and ", others.Where(m => !string.IsNullOrEmpty(m.value)).Select(m => $"[{map.First(c => c.name.Equals(m.label)).column}] = N'{sqlEscape(m.value)}'"));
            }

            if (string.IsNullOrEmpty(where))
            {
                return Ok();
            }

            var idCol = BLL.Forms.Tables.getColumnIdName(Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail));
            var result = BLL.Forms.FormModelHelper.getDataFromLocalTables(form.TableName, idCol, idCol, query: null, where: where, idCol: "", createFormula: true, suffix: "_id", search: true).Select(m => m.value);

            return Ok(result);
        }

        /// <summary>
        /// Turns one filter row into a condition on the lookup form's table. Type 2 compares to the
        /// control value, type 1 is a contains match with the static value (unlike type 1 in
        /// GetDropDownData, which is equality), and type 3 uses a user property. A missing property
        /// is a user error, and an empty property returns null, meaning no restriction. Other types
        /// return null.
        /// </summary>
        private string getFilter(BLL.Forms.FilterRow m, List<BLL.Forms.FormModelHelper.ColumnMapInfo> map)
        {
            var sourceField = map.First(n => n.name.Equals(m.sourceField)).column;
            if (m.type == 2)
            {
                return string.Format("[{0}] = N'{1}'", sourceField, sqlEscape(m.controlValue));
            }
            else if (m.type == 1)
            {
                return string.Format("[{0}] like N'%{1}%'", sourceField, sqlEscape(m.staticValue));
            }
            else if (m.type == 3)
            {
                var identity = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                var userProp = BLL.Security.Users.GetUserProperties(identity, true).Find(mx => mx.Key.Equals(m.staticValue));
                if (userProp == null)
                {
                    throw new BLL.Process.UserErrorException("متغیری با نام  <b>" + m.staticValue + "</b> برای شما تعریف نشده است. لطفا موضوع را با مدیر سیستم در میان بگذارید.");
                }

                if ((userProp.Value?.Count ?? 0) == 0)
                {
                    return null;
                }

                return string.Format("[{0}] in ({1})"
                    , sourceField, string.Join(", ", userProp.Value.Select(x => $"N'{sqlEscape(x)}'").ToList()));
            }

            return null;
        }


        /// <summary>
        /// Searches users by username, first or last name, case-insensitively, and returns at most
        /// 100 in store order, labelled "username - first last" with the id as value.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult getUsers(int id, string name, string query)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                List<BLL.Forms.LabelValue> result = new List<BLL.Forms.LabelValue>();
                var users = db.security_Users.Where(v => true);

                if (!string.IsNullOrEmpty(query))
                {
                    users = users.Where(m => m.Username.ToLower().Contains(query.ToLower()) || m.FirstName.ToLower().Contains(query.ToLower()) || m.LastName.ToLower().Contains(query.ToLower()));
                }

                result = users.Take(100).ToList().Select(m => new BLL.Forms.LabelValue() { label = String.Format("{0} - {1} {2}", m.Username, m.FirstName, m.LastName), id = m.Id, value = m.Id + "" }).ToList();


                return Ok(new
                {
                    value = result
                });
            }
        }

        /// <summary>
        /// Returns the same label format for exactly the given user ids, with no row limit.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult getUsers(List<int> ids)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                List<BLL.Forms.LabelValue> result = new List<BLL.Forms.LabelValue>();
                result = db.security_Users.Where(v => ids.Contains(v.Id)).ToList().Select(m => new BLL.Forms.LabelValue() { label = String.Format("{0} - {1} {2}", m.Username, m.FirstName, m.LastName), id = m.Id, value = m.Id + "" }).ToList();


                return Ok(new
                {
                    value = result
                });
            }
        }

        /// <summary>
        /// Searches roles by name, case-insensitively, returning at most 100 with the role id as
        /// value.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult getRoles(int id, string name, string query)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                List<BLL.Forms.LabelValue> result = new List<BLL.Forms.LabelValue>();
                var roles = db.security_Roles.Where(v => true);

                if (!string.IsNullOrEmpty(query))
                {
                    roles = roles.Where(m => m.RoleName.ToLower().Contains(query.ToLower()));
                }

                result = roles.Take(100).ToList().Select(m => new BLL.Forms.LabelValue() { label = String.Format("{0}", m.RoleName), id = m.Id, value = m.Id + "" }).ToList();


                return Ok(new
                {
                    value = result
                });
            }
        }

        /// <summary>
        /// Returns labels for exactly the given role ids, with no row limit.
        /// </summary>
        [System.Web.Http.HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult getRoles(List<int> ids)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                List<BLL.Forms.LabelValue> result = new List<BLL.Forms.LabelValue>();
                result = db.security_Roles.Where(v => ids.Contains(v.Id)).ToList().Select(m => new BLL.Forms.LabelValue() { label = String.Format("{0}", m.RoleName), id = m.Id, value = m.Id + "" }).ToList();


                return Ok(new
                {
                    value = result
                });
            }
        }

        /// <summary>
        /// Lists every form the current user has any permission entry for, as name and id pairs.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult getRelatedForm(int id)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                var forms = db.tbl_Forms.ToList();
                var ids = forms.Select(m => m.Id).ToList();
                var authforms = BLL.Security.Permissions.getObjectPemissions((int)BLL.AccessPermissionObjectType.forms, ids, User.Identity.Name);

                var identity = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                var userDetail = BLL.Security.Users.UsersDetail.Decode(identity.Detail);
                var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);

                var result = forms.Select(m => new
                {
                    label = m.Name,
                    value = m.Id,
                    permissions = authforms.FirstOrDefault(a => a.Id == m.Id)
                }).Where(m => m.permissions != null).Select(m => new BLL.Forms.LabelValue() { label = m.label, value = m.value + "" }).ToList();


                return Ok(new
                {
                    value = result
                });
            }
        }
    }
}
