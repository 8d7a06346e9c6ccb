/*
 * Serves the form-submission web API, which reads, saves, copies and deletes form rows and drives
 * the workflow instances attached to them. Every action loads the form definition from tbl_Forms,
 * rebuilds its controls from the stored Detail JSON, and checks permissions and workflow access.
 * It then writes to the form's SQL table through helpers that build INSERT, UPDATE, MERGE and
 * DELETE statements. Those helpers recurse into child tables for multi-row forms, multi-select
 * dropdowns and image attachments. All of this runs on one shared Entity Framework context, so
 * Submit's transaction also covers every helper it calls. Each mutating action returns the ids of
 * related data sources so the client can refresh them.
 */
using BLL;
using BLL.Forms;
using BLL.Integrations;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.OLAP;
using BLL.Security;
using BLL.Workflow;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Forms = BLL.Forms;

namespace Web.api
{

    /// <summary>
    /// Web API controller for form rows and their workflows. All state is the per-request context
    /// in db. The private helpers (submitImpl, InsertToDatabase, insertRow, updateRow, CopyRow,
    /// deleteRow) read User.Identity.Name directly, so they only work inside a request.
    /// </summary>
    public class FormsSubmitController : ApiController
    {



        /// <summary>
        /// One context per controller instance, shared by every action and helper. Raw SQL sent
        /// through db.Database therefore joins any transaction opened on it. getRowId is the
        /// exception and opens its own context.
        /// </summary>
        DashboardAppDataEntities db = new DashboardAppDataEntities();

        /// <summary>
        /// Returns a form bound to one row, together with workflow state and permission flags. When
        /// isProcess is true, rowId arrives as a workflow instance id, is translated to the form
        /// row id, and the caller must be assigned to the current step. When isProcess is false,
        /// the response lists the workflows that could be started for this form.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getData(int id, int rowId, bool isProcess = false)
        {
            // The incoming rowId is kept as the instance id before rowId is overwritten with the
            // real form row id below.
            var instanceId = rowId;
            WorkflowHelper.WorkflowAccessModelInfo access = null;
            ProccessEngine engine = null;
            var form = db.tbl_Forms.Find(id);
            var user = Users.getUserByUsername(User.Identity.Name);
            if (isProcess)
            {
                // Maps the instance id to its FormRowId. An unknown instance gives an empty list,
                // so rowId becomes 0 and the form is bound as a blank row.
                rowId = getRowId(new List<int> { rowId }).FirstOrDefault();

                // The engine is built from the original instance id, not the translated row id.
                // checkSeen runs before the access check, and its changes are only persisted by
                // the SaveChanges near the end.
                engine = new ProccessEngine(db, instanceId, user, true);
                engine.checkSeen();

                access = engine.GetAccess();
                // Throws when access is null or assigned is not true. A missing access result is
                // treated the same as being unassigned.
                if (access?.assigned != true)
                {
                    throw new Exception("شما مجوز مشاهده این مرحله از گردش را ندارید");
                }
            }

            var hasWorkflow = false;
            // An anonymous-type sample is put in a list and then cleared, which gives an empty
            // list whose element type matches the objects added below.
            var workflows = new[] { new { id = (long)0, name = "", steps = new List<WorkflowHelper.TaskElement>() } }.ToList();
            workflows.Clear();
            if (!isProcess)
            {
                // True when any instance of this form row has not reached an EndEvent state. In
                // that case the row is already in a workflow.
                hasWorkflow = db.wrk_WorkflowInstances.Where(m => m.FormId == id && m.FormRowId == rowId && m.StateType != (int)WorkflowHelper.TaskElement.TaskType.EndEvent).Any();


                // For each workflow bound to this form, the stored model is parsed and its start
                // events are extracted. The client can then offer each start event as a way to
                // begin the process. A null Model flows through the null-conditional calls into
                // getModelElements.
                workflows.AddRange(db.wrk_Workflows.Where(m => m.Form == id).ToList().Select(m =>
                {
                    var xml = ProcessModel.Parse(m?.Model)?.xml;
                    var startEvents = WorkflowHelper.getModelElements(xml);

                    return new
                    {
                        id = m.Id,
                        name = m.Name,
                        steps = startEvents.startEvent
                    };
                }).ToList());
            }

            var model = new Forms.Model();
            var error = false;
            // A binding failure does not fail the request. The response carries isError = true and
            // an empty Model instead.
            try
            {
                model = FormModelHelper.getBindedValueModel(form, user, rowId, false, true, access);

            }
            catch (Exception)
            {
                error = true;
            }

            var linkControls = Tables.GetAllControls(model)?.ToList();

            var roleControl = linkControls?.FirstOrDefault(m => m.type == (int)Forms.Control.ControlType.AccessControl);

            // Applies to saved rows only (rowId > 0) whose AccessControl control is switched on
            // ("true", case-insensitive). If the user holds none of the roles in
            // accessControlEditRoles, every other control is made read-only, while the
            // AccessControl control itself keeps its flag.
            if (roleControl?.value?.ToLower() == "true" && roleControl?.rowId>0)
            {
                if (!user.security_Roles.Select(m => m.Id).Intersect(roleControl?.accessControlEditRoles).Any())
                {
                    linkControls?
                        .Where(m => m.type != (int)Forms.Control.ControlType.AccessControl)
                        .ToList().ForEach(m =>
                    {
                        m.canEdit = false;
                    });
                }
            }

            // Both flags are reported to the client, not enforced here. hasPermissionWorkflow uses
            // EDIT_WORKFLOW and hasPermissionSubmit uses EDIT_PERMISSION.
            var hasWorkflowEditAccess = Permissions.HasPermissionForAction(
                menuId: (int)Permissions.MENU_ALIAS.FORM,
                formId: id,
                actionId: (int)Permissions.Action.EDIT_WORKFLOW,
                user.Username);

            var hasPermissionSubmit = Permissions.HasPermissionForAction(
                 menuId: (int)Permissions.MENU_ALIAS.FORM,
                 formId: id,
                 actionId: (int)Permissions.Action.EDIT_PERMISSION,
                 user.Username);


            // engine is null outside process mode, so the history is requested for a null
            // instance. The following SaveChanges persists what checkSeen changed.
            var history = WorkflowHelper.getHistory(db, engine?.processInstance);
            db.SaveChanges();


            // Every process field is null when isProcess is false, because engine and access were
            // never created. isOwner is then false.
            return Ok(new
            {
                form = id,
                model = model,
                hasPermissionWorkflow = hasWorkflowEditAccess,
                hasPermissionSubmit = hasPermissionSubmit,
                isError = error,

                rowId = rowId,


                process = new
                {

                    isProcess = isProcess,
                    instance = engine?.processInstance?.Id,
                    state = engine?.processInstance?.StateName,
                    history = history,
                    type = engine?.processInstance?.StateType,
                    nextLabel = engine?.getnextKeyLabel(),

                    showReasign = access?.showReasign,
                    showBack = access?.showBack,

                    showWithdraw = access?.showWithdraw,
                    showReset = access?.showReset,

                    showNext = access?.showNext,

                    isOwner = engine?.processInstance?.Owner == user.Id


                },

                workflow = new
                {
                    hasWorkflow,
                    workflows,
                }
            });
        }



        /// <summary>
        /// Body of startProcess. process is the workflow definition id, rowId is the existing form
        /// row to attach, and start names the start event to begin from.
        /// </summary>
        public class StartProcessModel
        {
            public int process { get; set; }
            public int rowId { get; set; }
            public string start { get; set; }
        }

        /// <summary>
        /// Ends a workflow instance as Rejected or Withdrawn. model.id is the instance id,
        /// model.type selects the outcome, and model.hamesh is the comment the user must supply.
        /// Validation failures come back as success = false with errors, not as exceptions.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult RejectProcess(Process model)
        {
            // A comment made only of whitespace counts as missing. The error is attached to the
            // pseudo-control "_all", so it is shown for the whole form, and its wording depends on
            // whether type is "withdraw".
            if (string.IsNullOrEmpty(model.hamesh?.Trim()))
            {
                return Ok(new
                {
                    success = false,
                    errors = new List<ControlError>() {
                            new ControlError() {
                                name = "_all",
                                error = string.Format("برای {0} فرآیند حتما لازم است که توضیحات نوشته شود ", model.type == "withdraw" ? "انصراف از" : "مردود کردن")
                            }
                        }
                });
            }

            var user = Users.getUserByUsername(User.Identity.Name);
            var engine = new ProccessEngine(db, model.id, user, true);

            // Each type is checked only against its own flag. A type other than "withdraw" or
            // "reject" skips both checks and is later treated as a rejection.
            var access = engine.GetAccess();
            var showWithdraw = access?.showWithdraw ?? false;
            var showReject = access?.showReject ?? false;
            var msg = "";
            if (model.type == "withdraw" && !showWithdraw)
            {
                msg = "شما اجازه انصراف از گردش ایجاد شده را ندارید";
            }

            if (model.type == "reject" && !showReject)
            {
                msg = "شما اجازه رد کردن گردش ایجاد شده را ندارید";
            }

            if (!string.IsNullOrEmpty(msg))
            {
                return Ok(new
                {
                    success = false,
                    errors = new List<ControlError>() {
                            new ControlError() {
                                name = "_all",
                                error = msg
                            }
                        }
                });

            }

            // Anything that is not "withdraw" ends as Rejected.
            var type = WorkflowHelper.TaskElement.TaskType.Rejected;

            if (model.type == "withdraw")
            {
                type = WorkflowHelper.TaskElement.TaskType.Withdrawn;
            }

            engine.setState(model.hamesh?.Trim(), type);
            // The related data-source list is built before SaveChanges. A process without a
            // Datasource passes -1.
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(engine.process.Datasource ?? -1).ToList();
            db.SaveChanges();

            return Ok(new
            {
                success = true,
                RefreshDatasource = RefreshDatasource
            });
        }



        /// <summary>
        /// Deletes a workflow instance by id. The caller needs EDIT_WORKFLOW on the instance's
        /// form, where a null FormId is checked as form 0.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult DeleteProcess(Process model)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var engine = new ProccessEngine(db, model.id, user, true);
            Permissions.HasPermissionForActionWithException(
                 menuId: (int)Permissions.MENU_ALIAS.FORM,
                 formId: engine.processInstance.FormId ?? 0,
                 actionId: (int)Permissions.Action.EDIT_WORKFLOW,
                 User.Identity.Name,
                 routeInfo: BLL.Log.LogManager.GetRouteInfo(this));
            // The instance is looked up again in the shared context. When it is already gone, the
            // request still succeeds with nothing removed.
            var wrk = db.wrk_WorkflowInstances.FirstOrDefault(m => m.Id == model.id);

            if (wrk != null)
            {
                db.wrk_WorkflowInstances.Remove(wrk);
            }
            db.SaveChanges();
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(engine.process.Datasource ?? -1).ToList();

            return Ok(new { success = true, RefreshDatasource = RefreshDatasource});
        }

        /// <summary>
        /// Starts a workflow definition on an existing form row. The instance is prepared first,
        /// then linked to the row, and it is advanced past the start only when getInstance reports
        /// a start step.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult startProcess(StartProcessModel model)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var engine = new ProccessEngine(db, model.process, user, false);
            // Instance id 0 asks for a new instance on the process's form, starting from
            // model.start. The returned flag decides whether NextState runs below.
            bool hasStart = engine.getInstance(0, engine.process.Form.Value, null, true, model.start); 
            
         

            // Rejects a second concurrent workflow on the same form row, meaning any instance of
            // that form and row whose state is not EndEvent. The exception is thrown before the
            // SaveChanges below.
            if (db.wrk_WorkflowInstances.Any(m =>
                    m.FormId == engine.process.Form && m.FormRowId == model.rowId && m.StateType != (int)WorkflowHelper.TaskElement.TaskType.EndEvent)
                    )
            {
                throw new UserErrorException("فرم جاری در حال گردش است و نمیتوان دوباره گردش داده شود.");
            }

            engine.setRowId(model.rowId, 0);

            

            // NextState gets an empty comment, because starting a process has no user remark.
            if (hasStart)
            {
                engine.NextState("");
            }
            db.SaveChanges();
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(engine.process.Datasource ?? -1).ToList();

            return Ok(new { success = true, RefreshDatasource = RefreshDatasource });


        }

        /// <summary>
        /// One operand collected by evaluateFlatFormula. type is "milisecond" or "digit-control",
        /// and value is the number substituted into the expression.
        /// </summary>
        private class FlatFormulaItem
        {
            public string type { get; set; }
            public double value { get; set; }
        }
        /// <summary>
        /// Payload for SubmitCell. uniquename is a bracketed pivot name such as "[ds].[Column]",
        /// rowId is the row to change, and value is the new cell text.
        /// </summary>
        public class CellModel
        {
            public string uniquename { get; set; }
            public int rowId { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Restarts a workflow instance. The caller must have showReset, the state is set to
        /// Initialization, and the instance is immediately advanced with NextState so it sits on
        /// its first real step again.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult ResetProcess(Process model)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var engine = new ProccessEngine(db, model.id, user, true);
            if (engine.GetAccess()?.showReset != true)
            {
                throw new UserErrorException("شما اجازه شروع دوباره گردش ایجاد شده را ندارید");
            }
            {
                // The order matters: NextState moves on from the Initialization state that
                // setState has just written.
                engine.setState(null, WorkflowHelper.TaskElement.TaskType.Initialization);
                engine.NextState(null);
            }

            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(engine.process.Datasource ?? -1).ToList();

            db.SaveChanges();

            return Ok(new { RefreshDatasource = RefreshDatasource });
        }

        /// <summary>
        /// Saves a whole form, either inserting or editing a row, and can also advance its
        /// workflow. Values are copied from the client model onto the form definition stored on the
        /// server. Access, validation and page checks run next, and the row is written by
        /// submitImpl inside one database transaction. The response carries a freshly bound model
        /// for the saved row and the data sources to refresh.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Submit(int id, [FromBody] BLL.Forms.Model model, CancellationToken cancellationToken)
        {
            var user = Users.getUserByUsername(User.Identity.Name, db);
            var json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            if (id == 0)
            {
                throw new Exception("id is 0!");
            } 
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // The signature check only runs when the license enables SecurityCert. A failed check
            // only aborts when integrityFailActions contains 0; otherwise the save proceeds.
            if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert && 
                !BLL.Security.Integrity.Instance.CheckSign(form, routeInfo))
            {
                if (GeneralSetting.GetInstance().integrityFailActions?.Contains(0) == true)
                {
                    throw new UserErrorException("فرم اصلی به طور غیر مجاز تغییر کرده است");
                }
            }

            var controls = Tables.GetAllControls(model).ToList();

            var serverModel = JsonConvert.DeserializeObject<Forms.Model>(form.Detail);

            var serverControls = Tables.GetAllControls(serverModel).ToList();
            

            // From here on the stored definition decides which controls exist and how they behave.
            // The client contributes only values, row ids, attachments and multi-row rows, matched
            // by control name.
            setControlValues(serverControls, controls);


            // process.id is the workflow instance id. With 0, no engine is created, and every
            // later engine?. call yields null.
            var rowId = model?.process?.id ?? 0;
            var roleIds = user.security_Roles.Select(m => m.Id).ToList();
            var engine = rowId == 0 ? null : new ProccessEngine(db, rowId, user, false);
            var processDs = new List<int>();
            int[] rowIds = null;

            // Everything up to and including the process update runs in one transaction on db. Any
            // exception rolls back the row write, the version record and the workflow change
            // together.
            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {

                    // When getInstance returns true, the instance is advanced right away, before
                    // the row is saved. A second NextState after the save depends on goNext.
                    if (model?.process?.enable == true  && engine.getInstance(model.process.instance, id, model.process.hamesh, model.process.goNext, null))
                    {
                        engine.NextState(model.process.hamesh, serverControls);
                    }

                    var access = engine?.GetAccess();

                    // Only an explicit false for showNext blocks the move. A null access (no
                    // engine) does not.
                    if (model?.process?.enable == true && model.process.goNext && access?.showNext == false)
                    {
                        throw new Exception("امکان تغییر گردش برای شما وجود ندارد");
                    }

                    var props = Users.GetUserProperties(user, true);

                    // With every client rowId equal to 0, the submission is a new row. For
                    // example, rowIds {0, 0, 0} give insertMode true, and {0, 17} give false.
                    var insertMode = controls.Max(m => m.rowId) == 0;

                    FormModelHelper.checkAccessControl(serverControls, roleIds, false, props, serverModel, true, null, access, insertMode ? 1 : 1);

                    // A copy taken before filtering. The workflow's NextState below receives all
                    // controls, including those hidden from this user.
                    var serverControlsNotFiltered = serverControls.ToList();

                    // Validation and saving only see the controls this user may view and edit.
                    // Other columns are therefore never written by this request.
                    serverControls = FormModelHelper.filterCanViewAndEdit(serverControls, user);

                    var valid = Forms.Model.Validate(form.TableName, serverControls, serverModel);
                    var copyAll = model?.filters?.command == "copy-all";
                    var editAll = model?.filters?.command == "edit-all";

                    // copy-all and edit-all bulk commands skip field validation. In those modes
                    // empty fields are left out of the update, so required-field errors would not
                    // apply.
                    if (!valid.IsValid() && !(copyAll || editAll))
                    {
                        return Ok(new { success = false, errors = valid.Messages });
                    }


                    // Page-level validation is enforced even for bulk commands.
                    var validPages = Forms.Model.validatePages(form.TableName, serverModel, serverControls);
                    if (!validPages.IsValid())
                    {
                        return Ok(new { success = false, errors = validPages.Messages });
                    }

                    // rowIds[0] is the saved row id, and rowIds[1] is the version record id, or 0
                    // on insert.
                    rowIds = await submitImpl(db, serverControls, controls, routeInfo, form, user, model, cancellationToken, serverModel);

                    // After the row exists, the instance is advanced when goNext is set, linked to
                    // the saved row id, and its data source is added to the refresh list. The
                    // instance id is written back into model.process so the client receives it.
                    if (model.process?.enable == true)
                    {
                        if (model.process?.goNext == true)
                        {
                            engine.NextState(model.process?.hamesh, serverControlsNotFiltered);
                        }

                        engine.setRowId(rowIds);
                        processDs.Add((int)engine.process.Datasource.Value);
                        db.SaveChanges();
                        model.process.instance = engine.processInstance.Id;
                    }

                    transaction.Commit();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so the client sees the original exception.
                    transaction.Rollback();

                    throw;
                }
            }

            // The form's own data source is found by table name. When none matches, -1 is passed
            // and only the process data sources are added.
            var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(form.TableName));
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int?)dataSource?.Id ?? -1).ToList();
            RefreshDatasource.AddRange(processDs);

            // When the form writes to a mapped table, its configured data sources are refreshed
            // too. Their LastRefresh is moved back one year, and a null LastRefresh stays null.
            if (model.mapTable?.enable == true)
            {
                var formDs = serverModel.mapTable.datasources ?? new List<int>();
                RefreshDatasource.AddRange(formDs);
                db.tbl_DataSources.Where(m => formDs.Contains((int)m.Id)).ToList()
                    .ForEach(m => m.LastRefresh = m.LastRefresh?.AddYears(-1));
                db.SaveChanges();
            }

            var hasPermissionWorkflow = Permissions.HasPermissionForAction(
                   menuId: (int)Permissions.MENU_ALIAS.FORM,
                   formId: id,
                   actionId: (int)Permissions.Action.EDIT_WORKFLOW,
                   user.Username);

            var hasPermissionEmail = Permissions.HasPermissionForAction(
                   menuId: (int)Permissions.MENU_ALIAS.FORM,
                   formId: id,
                   actionId: (int)Permissions.Action.EDIT_PERMISSION,
                   user.Username);

            var hasPermissionSubmit = Permissions.HasPermissionForAction(
                    menuId: (int)Permissions.MENU_ALIAS.FORM,
                    formId: id,
                    actionId: (int)Permissions.Action.EXCUTE,
                    user.Username);

            // clientModel is an optional JSON string. A missing value is read as "{}", so
            // createDax defaults to false and daxIds to an empty list.
            var clientModel = JsonConvert.DeserializeAnonymousType(model?.clientModel ?? "{}", new
            {
                createDax = (bool?)false,
                daxIds = new List<long>(),
            });

            if (clientModel?.createDax == true)
            {
                ProcessScheduler.GetInstance().scheduleCreate(clientModel.daxIds, db, routeInfo, true);
            }

            // The model is rebound from the database for the saved row, so the client sees values
            // as stored, including system columns and numbering.
            return Ok(new
            {
                success = true,
                refresh = RefreshDatasource,
                process = model.process,
                model = FormModelHelper.getBindedValueModel(form, user, rowIds[0], true, false),
                byhandlink = rowIds[0],
                hasPermissionSubmit = hasPermissionSubmit,
                hasPermissionWorkflow = hasPermissionWorkflow,
                hasPermissionEmail = hasPermissionEmail,
            });


        }

        /// <summary>
        /// Shared write path for Submit and SubmitCell. It locks existing rows of add-only
        /// multi-row forms, detects concurrent edits through EditDate/EditTime, and fills user
        /// variables. It applies the dynamic ACL check, settles calculated values, and records a
        /// version snapshot before an edit. Finally it writes through InsertToDatabase. It returns
        /// {savedRowId, versionId}, with versionId 0 when nothing was versioned.
        /// </summary>
        private async Task<int[]> submitImpl(DashboardAppDataEntities db, List<Control> serverControls, List<Control> controls, BLL.Log.LogManager.RouteInfo routeInfo, tbl_Forms form, security_Users user, BLL.Forms.Model model, CancellationToken cancellationToken, BLL.Forms.Model serverModel)
        {
            var props = Users.GetUserProperties(user, true);

            // For multi-row forms marked justAddRecord, rows (and grouped controls) that already
            // have a rowId become read-only. InsertToDatabase only writes canEdit controls into
            // child tables, so only newly added rows are saved.
            serverControls.ForEach(m =>
            {
                if (m.justAddRecord && m.type == (int)Forms.Control.ControlType.MultiRowForm)
                {
                    m.multiRowForm?.rows?.ForEach(r =>
                    {
                        r?.ForEach(x =>
                        {
                            if (x.rowId > 0)
                            {
                                x.canEdit = false;
                            }

                            x.controlGroup?.controls?.ForEach(d =>
                            {
                                if (d.rowId > 0)
                                {
                                    d.canEdit = false;
                                }
                            });
                        });
                    });
                }
            });

            // The concurrency check only runs for edits (some rowId non-zero) when the client sent
            // back the EditDate and EditTime it originally loaded.
            var maxRowId = controls.Max(m => m.rowId);
            var editDate = controls.FirstOrDefault(m => m.name == "EditDate");
            var editTime = controls.FirstOrDefault(m => m.name == "EditTime");

            if (maxRowId != 0 && editDate != null && editTime != null)
            {
                var tableName = Tables.getTableName(form, model);
                // A throwaway pair of controls used only to read the row's current EditDate and
                // EditTime from the table. Both carry the row id taken from the client's EditDate
                // control.
                var savedControls = new List<Control>
                {
                    new Control()
                    {
                        type = (int)Forms.Control.ControlType.DateShamsi,
                        columnName = "EditDate",
                        name = "EditDate",
                        label = "تاریخ ویرایش",
                        rowId = editDate.rowId
                    },
                    new Control()
                    {
                        type = (int)Forms.Control.ControlType.DateShamsi,
                        columnName = "EditTime",
                        name = "EditTime",
                        label = "ساعت ویرایش",
                        rowId = editDate.rowId
                    }
                };
                FormModelHelper.bindValue(savedControls, tableName, editDate.rowId, model, true);

                var savedDate = savedControls.FirstOrDefault(m => m.name == "EditDate");
                var savedTime = savedControls.FirstOrDefault(m => m.name == "EditTime");
                var savedUser = savedControls.FirstOrDefault(m => m.name == "UsernameEdit");

                // If another save has happened since the client loaded the row, the stored edit
                // stamp differs. For example, the client holds 10:15:00 while the table now has
                // 10:20:00. The save is only refused when concurrentSave is "prevent-save";
                // otherwise it overwrites.
                if (editDate.value != savedDate.value || editTime.value != savedTime.value)
                {
                    if (model?.formInfo?.concurrentSave?.Equals("prevent-save") == true)
                    {
                        throw new Exception(string.Format("اطلاعات فرم در تاریخ {0} و در ساعت {1} توسط کاربر {2} تغییر کرده است. ", savedDate.value, savedTime.value, savedUser?.value)
                            + "لطفا مجددا فرم را رفرش کنید و اطلاعات را دوباره وارد کنید.");
                    }
                }
            }

            // User variables are applied on insert, and on edit only when userVariablesInEdit is
            // set.
            if (model.userVariablesInEdit || maxRowId == 0)
            {
                Tables.AddUserVariable(serverControls, model);
                model.userVariables?.ForEach(item =>
                {
                    // Each configured variable must exist among the user's properties, otherwise
                    // the save aborts. Its values become the listValue of the control named in
                    // item.column, if the form has one.
                    var property = props.Find(m => m.Key.Equals(item.variable));
                    if (property == null)
                    {
                        throw new Exception("متغیری با نام  «" + item.variable + "» برای شما تعریف نشده است. لطفا موضوع را با مدیر سیستم در میان بگذارید.");
                    }

                    var variableControl = serverControls.FirstOrDefault(m => m.name == item.column);
                    if (variableControl != null)
                    {
                        variableControl.dropdown.listValue = property.Value;
                    }
                });
            }

            var lookupControl = serverControls.FirstOrDefault(m => m.type == (int)Forms.Control.ControlType.FormLookup);

            // Dynamic ACL: the row's FormLookup value is looked up in dynamicAclDatasource, and
            // the first cell returned is taken as a role id. The save is refused unless the user
            // holds that role or has the Users_ChangeData functional permission. With no lookup
            // value set, the check is skipped.
            if (model.dynamicAcl)
            {
                if (!string.IsNullOrEmpty(lookupControl?.value))
                {
                    var lookupForm = db.tbl_Forms.Find(lookupControl.formLookup.form);
                    var lookupDatasource = db.tbl_DataSources.FirstOrDefault(m => m.TableName == lookupForm.TableName);
                    string lookupResultJson = null;

                    // The asynchronous table query runs on a thread-pool task and is waited on
                    // synchronously. lookupResultJson is only read after Wait returns.
                    Task.Run(async () =>
                    {
                        var table = new BLL.Process.DataProvider.TableForm.TableFromFlat(new BLL.Process.ChartInfo()
                        {
                            Detail = "{\"chartProp\":{\"info\":{\"aggregation\":\"-1\"}}}",
                            DataSourceId = model.dynamicAclDatasource,
                            Hierarchies = new List<BLL.Process.HierarchyInfo>()
                            {
                                new BLL.Process.HierarchyInfo()
                                {
                                    formula = model.dynamicAclColumn,
                                    UniqueName = model.dynamicAclColumn,
                                    Name = "id"
                                }
                            }
                        }, cancellationToken, false);

                        lookupResultJson = await table.getData(
                            User.Identity.Name,
                            new BLL.Process.TableInfo(),
                            null,
                            new Stack<BLL.Process.KeyValue>(),
                            new List<UsersProperty>()
                            {
                                new UsersProperty()
                                {
                                    // Filters the query to the lookup row: the key names the
                                    // lookup form's data source and its _id column, and the value
                                    // is the selected lookup id.
                                    Key = $"[id{lookupDatasource.Id}].[_id]",
                                    ValuesType = 0,
                                    Value = new List<string>() { lookupControl.value }
                                }
                            },
                            null,
                            routeInfo,
                            null);
                    }).Wait();

                    var lookupResult = JsonConvert.DeserializeAnonymousType(lookupResultJson, new
                    {
                        nonPivotMatrix = new List<List<string>>()
                    });

                    // Only the first cell of the first row is used. An empty result or an empty
                    // cell denies access, and a value that is not an integer makes int.Parse
                    // throw.
                    var roleId = lookupResult?.nonPivotMatrix?.FirstOrDefault()?.FirstOrDefault();
                    if (string.IsNullOrEmpty(roleId))
                    {
                        throw new UserErrorException("رد دسترسی - دسترسی بر اساس تنظیمات پویا رد شده است");
                    }

                    var hasRole = user.security_Roles.Any(m => m.Id == int.Parse(roleId));
                    if (!Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, user.Username, routeInfo) && !hasRole)
                    {
                        throw new UserErrorException("رد دسترسی - دسترسی بر اساس تنظیمات پویا رد شده است");
                    }
                }
            }

            // From here on, the server controls (with client values applied) are the only ones
            // written.
            controls = serverControls;

            controls.ForEach(c =>
            {
                c.CalcValueIfNeeded();
            });

            // Copies each calculated result into value, so the computed figure is what gets
            // stored.
            updateCalculationControl(serverControls, serverControls);

            var savedRowId = 0;
            EDMs.tbl_Versions versionTable = null;
            try
            {

                // A non-zero rowId on any control means an existing row is being edited. The
                // largest rowId is taken as that row.
                var hasBefore = controls.Any(m => m.rowId != 0);
                if (hasBefore)
                {
                    var max = controls.Max(m => m.rowId);
                    var formModel = FormModelHelper.getBindedValueModel(
                        form,
                        user,
                        max,
                        true
                    );

                    // The version record holds the row as it was before this edit. It gets an Id
                    // when the SaveChanges at the end of the method runs.
                    versionTable = new EDMs.tbl_Versions();
                    db.tbl_Versions.Add(versionTable);
                    versionTable.Action = (int)EDMs.tbl_Versions.ActionType.Update;
                    versionTable.Type = (int)EDMs.tbl_Versions.VersionType.Form;
                    versionTable.ObjectId = form.Id;
                    versionTable.ObjectSubId = max;
                    versionTable.security_Users = user;
                    versionTable.date = DateTime.Now;
                    // The serialize-then-deserialize round trip keeps only the properties
                    // ModelValueOnly declares, so the snapshot stores values without the full
                    // control definitions.
                    var controlVersionModel = JsonConvert.DeserializeObject<ModelValueOnly>(JsonConvert.SerializeObject(formModel));
                    versionTable.Content = JsonConvert.SerializeObject(controlVersionModel);
                }

                // This value is only a default, because InsertToDatabase's result replaces it two
                // lines below.
                savedRowId = controls.DefaultIfEmpty().Max(m => m?.rowId ?? 0);

                // The SMS trigger fires before the write, as Edit or Insert depending on whether a
                // row already existed.
                SmsTask.checkSmsTrigger(form, model, User.Identity.Name, hasBefore ? (int)SmsTrigger.Event.Edit : (int)SmsTrigger.Event.Insert, routeInfo);

                var tableName = Tables.getTableName(form, model);
                savedRowId = InsertToDatabase(db, controls, tableName, form.Id, model);
            }
            catch (Exception e)
            {
                Debugger.LogException(e);
                throw e;
            }


            // Persists the version record and anything else tracked by db. Submit's transaction is
            // still open at this point.
            db.SaveChanges();
            await serverModel.clearCacheIfNeed(routeInfo);

            return new int[] { savedRowId, versionTable?.Id ?? 0 };
        }

        /// <summary>
        /// Saves a single cell edited from a pivot or table view. The column is resolved from the
        /// pivot unique name and the access rules are applied. The one control is validated and
        /// then written through submitImpl as a one-control edit of model.rowId.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> SubmitCell(int id, CellModel model, CancellationToken cancellationToken)
        {
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert &&
                !BLL.Security.Integrity.Instance.CheckSign(form, routeInfo))
            {
                if (GeneralSetting.GetInstance().integrityFailActions?.Contains(0) == true)
                {
                    throw new UserErrorException("فرم اصلی به طور غیر مجاز تغییر کرده است");
                }
            }

            var serverModel = JsonConvert.DeserializeObject<Forms.Model>(form.Detail);

            var serverControls = Tables.GetAllControls(serverModel).ToList();


            var user = Users.getUserByUsername(User.Identity.Name, db);

            var roleIds = user.security_Roles.Select(m => m.Id).ToList();

            var props = Users.GetUserProperties(user, true);
            // Access is evaluated with mode 2 and no workflow access. Submit passes 1 here.
            FormModelHelper.checkAccessControl(serverControls, roleIds, false, props, serverModel, true, null, null,2);

            var controls = FormModelHelper.filterCanViewAndEdit(serverControls, user);
            // Takes the column name out of the second bracket pair, dropping an optional
            // left-to-right mark before the closing bracket. For example, "[id12].[Price]" gives
            // "Price". A name without this shape passes through unchanged.
            var columnName = Regex.Replace(model.uniquename, "\\[.*?\\]\\.\\[(.*?)\u200E?\\]", "$1");
            var control = controls.FirstOrDefault(m => m.columnName == columnName);

            // The column must be among the controls this user may view and edit, otherwise the
            // request fails.
            if (control == null)
            {
                throw new UserErrorException("Invalid Column Name");
            }

            // A dropdown gets the value as its single selection as well, because dropdown values
            // are saved from listValue.
            control.value = model.value;

            if (control.dropdown != null)
            {
                control.dropdown.listValue = new List<string> { model.value };
            }

            control.rowId = model.rowId;

            var panelControls = new List<BLL.Forms.Control>()
            {
                control
            };

            // Only this one control is validated, so rules on other fields of the row do not
            // apply.
            var valid = Forms.Model.Validate(form.TableName, panelControls, serverModel);
            if (!valid.IsValid())
            {
                throw new UserErrorException(string.Join(", ", valid.Messages.Select(m => m.error)));
            }

            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {
                    // The stored form model stands in for the client model. It has no filters, so
                    // InsertToDatabase treats a non-zero rowId as an edit of that row and a rowId
                    // of 0 as an insert.
                    var result = await submitImpl(db, panelControls, panelControls, routeInfo, form, user, serverModel, cancellationToken, serverModel);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.Rollback();

                    throw;
                }
            }

            var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(form.TableName));
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int?)dataSource?.Id ?? -1).ToList();
            await serverModel.clearCacheIfNeed(routeInfo);

            return Ok(new
            {
                RefreshDatasource = RefreshDatasource,
            });
        }

        /// <summary>
        /// Sets value from calculate.calculatedValue for calculate and reverse_calculate controls,
        /// formatting with en-US so decimals use a point. Controls inside a controlGroup are
        /// visited instead of the group itself. Each row of every multi-row form is handled
        /// recursively.
        /// </summary>
        void updateCalculationControl(List<Control> serverControls, List<Control> all)
        {
            // A control without a controlGroup stands for itself; a control with one is replaced
            // by its members. Groups are therefore checked one level deep.
            var calculateControl = serverControls.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() { x })
               .Where(m => m.type == (int)Forms.Control.ControlType.calculate || m.type == (int)Forms.Control.ControlType.reverse_calculate).ToList();


            System.Data.DataTable dt = new System.Data.DataTable();

            var en = CultureInfo.GetCultureInfo("en-US");

            foreach (var x in calculateControl)
            {

                if (x.type == (int)Forms.Control.ControlType.calculate && x != null && x.calculate?.calculatedValue != null)
                    x.value = string.Format(en, "{0}", x.calculate.calculatedValue);

                if (x.type == (int)Forms.Control.ControlType.reverse_calculate && x != null && x.calculate?.calculatedValue != null)
                    x.value = string.Format(en, "{0}", x.calculate.calculatedValue);
            }

            // Recursion into every multi-row row. Nested multi-row forms are reached through the
            // same call.
            foreach (var x in serverControls.Where(m => m.type == (int)Forms.Control.ControlType.MultiRowForm).ToList())
            {
                foreach (var row in x.multiRowForm.rows)
                {
                    updateCalculationControl(row, all);
                }
            }
        }

        /// <summary>
        /// Holds a formula result as a type, a value and a millisecond value.
        /// </summary>
        class FlatFormulaResult
        {
            public string type { get; set; }
            public double value { get; set; }
            public double millisecondValue { get; set; }
        }

        /// <summary>
        /// Evaluates a formula whose operands are [field-N] references. It works in two passes:
        /// each reference becomes a numbered placeholder while its numeric value is collected, then
        /// the placeholders are replaced by the numbers and DataTable.Compute evaluates the text.
        /// For example, "[field-1] - [field-2]" with times 10:30 and 08:00 becomes "{0} - {1}",
        /// then "37800000 - 28800000", giving 9000000 of type milisecond.
        /// </summary>
        private FlatFormulaItem evaluateFlatFormula(string expression, List<Control> serverControls, DataTable dt, CultureInfo us)
        {

            List<FlatFormulaItem> paramsList = new List<FlatFormulaItem>();

            var flatExpression = Regex.Replace(Regex.Replace(expression, @"\[(field-\d+)\]", m =>
            {
                var control = serverControls.FirstOrDefault(c => c.name.Equals(m.Groups[1].Value));
                // A TimeShamsi value in "HH:mm" becomes milliseconds since midnight. For example,
                // "02:30" gives 9000000.
                if (control.type == (int)Control.ControlType.TimeShamsi)
                {
                    var milisec = DateTime.ParseExact(control.value, "HH:mm", CultureInfo.InvariantCulture).TimeOfDay.TotalMilliseconds;
                    paramsList.Add(new FlatFormulaItem() { type = "milisecond", value = milisec });
                }

                // A DateShamsi value is parsed as "yyyy/MM/dd", and its year, month and day are
                // then read as a Persian calendar date. That date is converted to milliseconds
                // since the Unix epoch.
                if (control.type == (int)Control.ControlType.DateShamsi)
                {
                    var shamsi = DateTime.ParseExact(control.value, "yyyy/MM/dd", CultureInfo.InvariantCulture);
                    var date = new PersianCalendar().ToDateTime(shamsi.Year, shamsi.Month, shamsi.Day, shamsi.Hour, shamsi.Minute, shamsi.Second, shamsi.Millisecond);

                    var milisec = (date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;


                    paramsList.Add(new FlatFormulaItem() { type = "milisecond", value = milisec });
                }

                // Plain numbers are digit operands, as are calculated controls whose
                // _submissionCalcType is "digit-control" or unset. A missing value counts as 0.
                if (control.type == (int)Control.ControlType.number ||
                  (control.type == (int)Control.ControlType.calculate &&
                        (control._submissionCalcType?.Equals("digit-control") ?? true))
                        ||
                        (control.type == (int)Control.ControlType.reverse_calculate &&
                        (control._submissionCalcType?.Equals("digit-control") ?? true))
                    )
                {
                    paramsList.Add(new FlatFormulaItem() { type = "digit-control", value = double.Parse(control?.value ?? "0") });
                }

                if (
                    (control.type == (int)Control.ControlType.calculate && (control._submissionCalcType?.Equals("milisecond") ?? false)) ||
                    (control.type == (int)Control.ControlType.reverse_calculate && (control._submissionCalcType?.Equals("milisecond") ?? false))
                    )
                {
                    paramsList.Add(new FlatFormulaItem() { type = "milisecond", value = double.Parse(control?.value ?? "0") });
                }

                // The placeholder indexes the item just added, for example "{0}" for the first
                // operand.
                return "{" + (paramsList.Count - 1) + "}";
            }), @"{(\d+)}", m =>
            {
                // The number is written with the current culture's ToString, and Compute reads
                // that text back as an expression.
                int index = int.Parse(m.Groups[1].Value);
                return paramsList[index].value.ToString();
            });


            // When any operand was a time or date, the whole result is typed as milliseconds.
            if (paramsList.Any(m => m.type.Equals("milisecond")))
            {
                var millisecond = dt.Compute(flatExpression, null);
                return new FlatFormulaItem() {
                    type="milisecond",
                    value = double.Parse(millisecond.ToString())
                
                };
            }
            else
            {
                var value = dt.Compute(flatExpression, null);
                return new FlatFormulaItem()
                {
                    type = "digit-control",
                    value = double.Parse(value.ToString())

                };
            }
        }


        /// <summary>
        /// Duplicates one form row, including its multi-select and multi-row child rows. The caller
        /// needs EDIT_PERMISSION to start and INSERT_ROW before the copy is written. The source row
        /// is logged before copying.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Copy(int id, [FromBody] int rowId)
        {
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(
                 menuId: (int)Permissions.MENU_ALIAS.FORM,
                 formId: form.Id,
                 actionId: (int)Permissions.Action.EDIT_PERMISSION,
                 User.Identity.Name,
                 routeInfo: routeInfo);

            var user = Users.getUserByUsername(User.Identity.Name);

            // model supplies the current values to copy. A second bound model, with serverValue
            // set, is serialized into the log entry.
            var model = FormModelHelper.getBindedValueModel(form, user, rowId);
            var controls = Tables.GetAllControls(model).ToList();

            var serverModel = JsonConvert.DeserializeObject<Forms.Model>(form.Detail);

            var serverControls = FormModelHelper.getBindedValueModel(form, Users.getUserByUsername(User.Identity.Name), rowId, serverValue: true);

            await LogManager.Instance.Log(
                          api: this,
                          table: "Form_Row",
                          function: "Delete",
                          type: "Ok",
                          entityId: null,
                          object2: Newtonsoft.Json.JsonConvert.SerializeObject(serverControls));

            await serverModel.clearCacheIfNeed(routeInfo);

            var tableName = Tables.getTableName(form, serverModel);

            Permissions.HasPermissionForActionWithException(
                       menuId: (int)Permissions.MENU_ALIAS.FORM,
                       formId: id,
                       actionId: (int)Permissions.Action.INSERT_ROW,
                       User.Identity.Name,
                       routeInfo: routeInfo);

            // Only scalar columns with a SQL type mapping go into the top-level insert. Multi-row
            // forms are copied as child tables inside CopyRow.
            var tempControls = controls.Where(m => m.type != (int)Forms.Control.ControlType.MultiRowForm && Forms.Model.MapTypeToSql(m) != null).ToList();

            // The source id serves as both source and destination. Without a map, CopyRow reads
            // the row by _id and inserts a new one; child tables then get their copies linked
            // through the new ids the MERGE returns.
            CopyRow(model, tableName, tempControls, controls,
             new List<MergeModel> {
                        new MergeModel{sourceId = rowId, destinationId = rowId}
                        
                    }, "_id", false);







            var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(form.TableName));
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int?)dataSource?.Id ?? -1).ToList();

            // Mapped tables also refresh their configured data sources and have LastRefresh moved
            // back one year, as in Submit.
            if (serverModel.mapTable?.enable == true)
            {
                var formDs = serverModel.mapTable.datasources ?? new List<int>();
                RefreshDatasource.AddRange(formDs);
                db.tbl_DataSources.Where(m => formDs.Contains((int)m.Id)).ToList()
                     .ForEach(m => m.LastRefresh = m.LastRefresh?.AddYears(-1));
                db.SaveChanges();
            }

            return Ok(new { success = true, RefreshDatasource = RefreshDatasource });
        }

        /// <summary>
        /// Deletes one form row and its child rows. The caller needs EDIT_PERMISSION, each control
        /// goes through checkPreventEditType for the user's roles, and the row is logged. The
        /// Delete SMS trigger fires before the rows are removed.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Delete(int id, [FromBody] int rowId)
        {
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(
                 menuId: (int)Permissions.MENU_ALIAS.FORM,
                 formId: form.Id,
                 actionId: (int)Permissions.Action.EDIT_PERMISSION,
                 User.Identity.Name,
                 routeInfo: routeInfo);

            var serverModel = JsonConvert.DeserializeObject<Forms.Model>(form.Detail);



            var formModel = FormModelHelper.getBindedValueModel(form, Users.getUserByUsername(User.Identity.Name), rowId, serverValue: true);
            var all = Tables.GetAllControls(formModel);


            var user = Users.getUserByUsername(User.Identity.Name);
            var userRoles = user.security_Roles.Select(m => m.Id).ToList();

            // Runs for every control before anything is deleted or logged.
            all.ToList().ForEach(c =>
            {
                FormModelHelper.checkPreventEditType(c, userRoles);
            });

            await LogManager.Instance.Log(
                         api: this,
                         table: "Form_Row",
                         function: "Delete",
                         type: "Ok",
                         entityId: null,
                         object2: Newtonsoft.Json.JsonConvert.SerializeObject(formModel));

            await serverModel.clearCacheIfNeed(routeInfo);

            

            SmsTask.checkSmsTrigger(form, formModel, User.Identity.Name, (int)SmsTrigger.Event.Delete, routeInfo);


            var tableName = Tables.getTableName(form, serverModel);
            // deleteRow uses the bound model, so the id column comes from its getColumnId or
            // defaults to "_id".
            deleteRow(formModel, tableName, rowId, Tables.GetAllControls(formModel).ToList());

            var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(form.TableName));
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int?)dataSource?.Id ?? -1).ToList();

            if (serverModel.mapTable?.enable == true)
            {
                var formDs = serverModel.mapTable.datasources ?? new List<int>();
                RefreshDatasource.AddRange(formDs);
                db.tbl_DataSources.Where(m => formDs.Contains((int)m.Id)).ToList()
                    .ForEach(m => m.LastRefresh = m.LastRefresh?.AddYears(-1));
                db.SaveChanges();
            }
            return Ok(new { success = true, RefreshDatasource = RefreshDatasource });
        }

        /// <summary>
        /// Deletes every row selected by the chart filters in model.filters. Each row is logged and
        /// its Delete SMS trigger fires before removal.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> DeleteAll(int id, [FromBody] BLL.Forms.Model model)
        {
            var form = db.tbl_Forms.Find(id);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(
                 menuId: (int)Permissions.MENU_ALIAS.FORM,
                 formId: form.Id,
                 actionId: (int)Permissions.Action.EDIT_PERMISSION,
                 User.Identity.Name,
                 routeInfo: routeInfo);
            var serverModel = JsonConvert.DeserializeObject<Forms.Model>(form.Detail);

            var ids = getIdsFromChart(model.filters);

            // For workflow-backed lists, the chart yields instance ids, and they are translated to
            // form row ids first.
            if (model.process?.enable == true)
            {
                ids = getRowId(ids);
            }

            foreach (var rowId in ids ?? new List<int>())
            {
                var formModel = FormModelHelper.getBindedValueModel(form, Users.getUserByUsername(User.Identity.Name), rowId, serverValue: true);

                await LogManager.Instance.Log(
                              api: this,
                              table: "Form_Row",
                              function: "Delete",
                              type: "Ok",
                              entityId: null,
                              object2: Newtonsoft.Json.JsonConvert.SerializeObject(formModel));

                SmsTask.checkSmsTrigger(form, formModel, User.Identity.Name, (int)SmsTrigger.Event.Delete, routeInfo);
                // The client model supplies the id column, while the stored definition supplies
                // the child tables to cascade into.
                deleteRow(model, form.TableName, rowId, Tables.GetAllControls(serverModel).ToList());
            }


            var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(form.TableName));
            var RefreshDatasource = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int?)dataSource?.Id ?? -1).ToList();

            await serverModel.clearCacheIfNeed(routeInfo);

            return Ok(new { success = true, RefreshDatasource = RefreshDatasource });
        }

        /// <summary>
        /// Deletes a row and, recursively, everything hanging off it. For each multi-row form,
        /// child rows whose foreign key equals rowId are removed and then visited for their own
        /// children. Multi-select link rows are removed next, then image link rows together with
        /// the tbl_files records they point to.
        /// </summary>
        private void deleteRow(BLL.Forms.Model model, string tableName, int rowId, List<Control> list)
        {
            // The foreign-key column passed here is the table's own id column, so this removes the
            // row itself.
            deleteRowFromDb(tableName, model?.getColumnId() ?? "_id", rowId, model);

            foreach (var item in list.Where(m => m.type == (int)Control.ControlType.MultiRowForm).ToList())
            {
                var subtable = Tables.getTablenameBaseOnMultiRowForm(tableName, item);
                var col = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);

                // Child ids are collected before the delete so the recursion can reach
                // grandchildren. In the recursive call the child row is already gone, so its own
                // first delete affects nothing, and only its nested tables are cleared.
                var idList = deleteRowFromDb(subtable, col, rowId, model);
                if (idList != null && idList.Count > 0)
                {
                    idList.ForEach(r =>
                    {
                        deleteRow(model, subtable, r, item.multiRowForm.getFirstRow());
                    });
                }
            }

            // Multi-select dropdown values live in a side table keyed by the parent's foreign-key
            // column.
            foreach (var item in list.Where(m => m.type == (int)Control.ControlType.dropdown && m.dropdown.multiSelectDropdown).ToList())
            {
                var subtable = Tables.getTablenameBaseOnMultiRowForm(tableName, item);
                var col = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);

                deleteRowFromDb(subtable, col, rowId, model);
            }

            foreach (var item in list.Where(m => m.type == (int)Control.ControlType.Image).ToList())
            {
                var subtable = Tables.getTablenameBaseOnMultiRowForm(tableName, item);
                var col = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);

                // File records are removed first, while the link rows that name them still exist.
                // Deleting the link rows first would leave no FileIds to select.
                var q = $@"delete from tbl_files where Id in ( select FileId from [{subtable}] where [{col}] = {rowId})";
                db.Database.ExecuteSqlCommand(q);
                var qq = $@"Delete from [{subtable}] where [{col}] = {rowId}";
                db.Database.ExecuteSqlCommand(qq);
            }
        }


        /// <summary>
        /// Deletes all rows of tableName where col equals rowId. The distinct id-column values of
        /// those rows are read first and returned as ints, so the caller can cascade.
        /// </summary>
        private List<int> deleteRowFromDb(string tableName, string col, int rowId, BLL.Forms.Model model)
        {
            var ids = Tables.ExecList($"select distinct [{model?.getColumnId() ?? "_id"}] from [{tableName}] where [{col}] = {rowId}", new List<SqlParameter>(), db, model);

            Tables.ExecSqlCommand($"delete from [{tableName}] where [{col}] = {rowId}", new List<SqlParameter>(), db, model);

            return ids.Select(m => int.Parse(m)).ToList();
        }

        /// <summary>
        /// Writes one set of controls to tableName and returns the row id. It inserts, updates or
        /// copies depending on row ids and the bulk command in model.filters, then recurses for
        /// multi-row children, multi-select values and image attachments. Child calls pass a null
        /// model and an fk control holding the parent id, so they run their own insert-or-update
        /// decision per child row.
        /// </summary>
        private int InsertToDatabase(DashboardAppDataEntities db, List<Control> controls, string tableName, int formId, BLL.Forms.Model model, Control fk = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // An empty control list writes nothing and returns -1. An empty multi-row row ends up
            // here.
            if (controls.Count == 0)
            {
                return -1;
            }

            // Multi-row forms are not columns, and neither are controls with no SQL type, so both
            // are left out of the row statement.
            var sqlControl = controls.Where(m => m.type != (int)Forms.Control.ControlType.MultiRowForm && Forms.Model.MapTypeToSql(m) != null).ToList();

            // For child rows, the foreign-key control is appended so the insert or update sets the
            // parent link.
            if (fk != null)
            {
                sqlControl.Add(fk);
            }

            var copyAll = model?.filters?.command == "copy-all";

            // editAll and copyAll are not exclusive. With a copy-all command and a non-zero rowId,
            // the update runs first and the copy then returns early. addAll holds only when
            // neither applies.
            var editAll = controls.Any(m => m.rowId != 0) || model?.filters?.command == "edit-all";
            var addAll = copyAll == false && editAll == false;

            var id = 0;
            // The target ids default to the single edited row. With filters present, they come
            // from the chart selection instead, and the write becomes a batch edit.
            var ids = new List<int> { controls.Max(m => m.rowId) };


            var batchEdit = false;

            if (model?.filters != null)
            {
                batchEdit = true;
                ids = getIdsFromChart(model?.filters);
            }




            // Edits need EDIT_ROW. When every column was filtered out, id stays the largest rowId
            // and no UPDATE is sent.
            if (editAll)
            {
                Permissions.HasPermissionForActionWithException(
                    menuId: (int)Permissions.MENU_ALIAS.FORM,
                    formId: formId,
                    actionId: (int)Permissions.Action.EDIT_ROW,
                    User.Identity.Name,
                    routeInfo: routeInfo);

                id = controls.Max(m => m.rowId);
                if (sqlControl.Count > 0)
                {
                    id = updateRow(tableName, sqlControl, ids, batchEdit, model);
                }
            }


            // Copy also checks EDIT_ROW, then returns immediately. CopyRow already copies the
            // child tables, so the child-table code below is skipped.
            if (copyAll)
            {
                Permissions.HasPermissionForActionWithException(
                    menuId: (int)Permissions.MENU_ALIAS.FORM,
                    formId: formId,
                    actionId: (int)Permissions.Action.EDIT_ROW,
                    User.Identity.Name,
                    routeInfo: routeInfo);

                id = controls.Max(m => m.rowId);
                if (sqlControl.Count > 0)
                {
                    id = CopyRow(model, tableName, sqlControl, controls, ids.Select(m => new MergeModel
                    {
                        sourceId = m,
                        destinationId = m
                    }).ToList(), "_id", false);
                }

                return id;
            }

            if (addAll)
            {
                // The INSERT_ROW check applies only to top-level rows. Child rows are covered by
                // the parent's permission.
                if (fk == null)
                {
                    Permissions.HasPermissionForActionWithException(
                        menuId: (int)Permissions.MENU_ALIAS.FORM,
                        formId: formId,
                        actionId: (int)Permissions.Action.INSERT_ROW,
                        User.Identity.Name,
                        routeInfo: routeInfo);
                }


                var form = db.tbl_Forms.Find(formId);

                // Without the forms license module, a form with SystemType 0 cannot gain rows once
                // its table holds more than three rows.
                if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.Forms == false && form.SystemType == 0 && db.Database.SqlQuery<int>($"select count(*) from [{tableName}]").ToList().First() > 3)
                {
                    throw new SadafException("نیاز به ماژول فرم\u200Cساز", "بدون ماژول فرم\u200Cساز تنها قادر به ایجاد سه فرم با ۲۰ ردیف داده هستید. لطفا برای تهیه ماژول فرم\u200Cساز با شرکت نمونه\u200Cافزار تماس بگیرید.");
                }

                if (BLL.Process.CommonUtils.AppSettings.useKpiForm() == false && SystemForms.isKpiForm(form.SystemType))
                {
                    throw new SadafException("نیاز به ماژول تحلیل فرآیند", "بدون ماژول تحلیل فرآیند امکان استفاده از فرم\u200Cها وجود ندارد.");
                }


                // After an insert, children are linked to the new id only.
                id = insertRow(tableName, sqlControl, model);
                ids = new List<int> { id };
            }


            // Each multi-row row is flattened, with grouped controls replacing their group, and
            // written once per target id with a "<table>-FK" control carrying the parent id. Only
            // controls the user can view and edit are passed down.
            controls.Where(m => m.type == (int)Forms.Control.ControlType.MultiRowForm).ToList().ForEach(m =>
            {
                var subTablename = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                m.multiRowForm.rows.ForEach(row =>
                {

                    var all = row.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() { x }).ToList();

                    // In a batch edit, a row in which every value is empty is skipped, so blank
                    // template rows do not create child records under every selected parent.
                    if (batchEdit)
                    {
                        if (all?.Any(r => !string.IsNullOrEmpty(r.value)) != true)
                        {
                            return;
                        }
                    }


                    ids.ForEach(idx => InsertToDatabase(db, all.Where(r => r.canEdit && r.canView).ToList(), subTablename, formId, null, new Control
                    {
                        name = tableName + "-FK",
                        value = idx.ToString(),
                        type = -1,
                        columnName = tableName + "-FK"
                    }));
                });



                // Rows the client removed are deleted by _id. Only positive, distinct ids are
                // used.
                var deleted = m.multiRowForm.deletedIds?.Where(d => d > 0).Distinct().ToList();
                deleteRowById(deleted, subTablename);
            });

            // Multi-select values are replaced wholesale: all link rows for the target ids are
            // deleted, and one row is inserted per selected value per id. For example, values {a,
            // b} with ids {5, 6} insert four rows. A batch edit with no selection leaves the
            // existing links alone.
            controls.Where(m => m.type == (int)Forms.Control.ControlType.dropdown && m.dropdown.multiSelectDropdown).ToList().ForEach(m =>
            {
                if (batchEdit && (m.dropdown?.listValue?.Count ?? 0) == 0)
                {
                    return;
                }

                var subTablename = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                var foreignColumnName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);

                var q = $@"Delete from [{subTablename}] where [{foreignColumnName}] IN( {string.Join(",", ids)} )";
                db.Database.ExecuteSqlCommand(q);

                m.dropdown?.listValue?.ForEach(row =>
                {
                    ids.ForEach(xid => InsertToDatabase(db, new List<Control>() {
                        new Control()
                        {
                            name = m.name,
                            value = row,
                            columnName = m.columnName
                        },
                    }, subTablename, formId, null, new Control
                    {
                        name = foreignColumnName,
                        value = xid.ToString(),
                        type = -1,
                        columnName = foreignColumnName
                    }));
                });
            });

            // Images are kept in sync with the upload list. Linked files no longer in the list are
            // deleted, and new uploads are read from App_Data, stored in tbl_Files and linked. A
            // batch edit with nothing uploaded is skipped.
            controls.Where(m => m.type == (int)Forms.Control.ControlType.Image).ToList().ForEach(m =>
            {
                if (batchEdit && (m.attachment?.uploadList?.Count ?? 0) == 0)
                {
                    return;
                }

                var subTablename = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                var foreignColumnName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);
                List<int> list = m.attachment?.uploadList?.Where(f => f.serverDbId > 0).Select(f => f.serverDbId).ToList();
                if (list == null)
                {
                    list = new List<int>();
                }
                var listinQuery = list;
                // list and listinQuery are the same list. A -1 is added when it is empty so that
                // "not in (...)" always has at least one value, and then every linked file is
                // deleted.
                if (listinQuery.Count == 0)
                {
                    listinQuery.Add(-1);
                }

                // These deletes use the single id, not ids, so in a batch edit only that row's
                // attachments are pruned.
                var q = $@"delete from tbl_files where Id in ( select FileId from [{subTablename}] where [{foreignColumnName}] = {id} and FileId not in ({string.Join(", ", listinQuery)}))";
                db.Database.ExecuteSqlCommand(q);
                var qq = $@"Delete from [{subTablename}] where [{foreignColumnName}] = {id} and FileId not in ({string.Join(", ", listinQuery)})";
                db.Database.ExecuteSqlCommand(qq);

                m.attachment?.uploadList.ForEach(file =>
                    {

                        // Files that already have a database id are kept as they are. Only new
                        // uploads are read from disk.
                        if (file.serverDbId > 0)
                        {
                            return;
                        }

                        var saveToPath = System.Web.HttpContext.Current.Server.MapPath("~/App_Data");
                        byte[] fileBytes = null;
                        try
                        {
                            // Only the file-name part of serverPath is used, so the file is always
                            // read from App_Data. A missing or unreadable file becomes an error
                            // asking the user to upload it again.
                            fileBytes = System.IO.File.ReadAllBytes(Path.Combine(saveToPath, Path.GetFileName(file.serverPath)));
                        }
                        catch (Exception)
                        {
                            throw new Exception(string.Format("فایل {0} را دوباره آپلود کنید", file.fileName));
                        }
                        EDMs.tbl_Files tbl = new EDMs.tbl_Files();
                        tbl.Username = User.Identity.Name;
                        tbl.FileName = file.fileName;
                        tbl.Data = fileBytes;
                        tbl.DateTime = DateTime.Now;
                        tbl.GUID = Guid.NewGuid();
                        // SaveChanges runs per file so tbl.Id is assigned before it is written
                        // into the link row.
                        db.tbl_Files.Add(tbl);
                        db.SaveChanges();

                        var tempControls = new List<Control> {
                            new Control() {
                                name="FileId",
                                value = tbl.Id+"",
                                columnName = "FileId",
                            },
                        };

                        ids.ForEach(idx =>
                        {
                            InsertToDatabase(db, tempControls, subTablename, formId, null, new Control
                            {
                                name = foreignColumnName,
                                value = idx.ToString(),
                                type = -1,
                                columnName = foreignColumnName
                            });
                        });

                        // The temporary upload is removed only after its link rows have been
                        // inserted.
                        System.IO.File.Delete(System.IO.Path.Combine(saveToPath, Path.GetFileName(file.serverPath)));
                    });
            });

            return id;
        }

        /// <summary>
        /// Appends audit columns to a statement's controls. Inserts get Username, InsertDate,
        /// InsertTime, EditDate and EditTime; updates get UsernameEdit, EditDate and EditTime. The
        /// EditDate/EditTime pair is what submitImpl compares to detect concurrent edits.
        /// </summary>
        private List<Control> insertSystemControls(List<Control> sqlControl, bool isInsert, BLL.Forms.Model model, int rowId = 0)
        {
            // Mapped tables declared without system columns get no audit columns.
            if (model?.mapTable?.enable == true && model?.mapTable?.hasSystemColumns == false)
            {
                return sqlControl;
            }

            // The date part is the first ten characters of the Persian date-time string, and the
            // time part is the eight characters starting at index 11.
            var localDateTime = BLL.Process.CommonUtils.PersianDateTimeString(DateTime.Now);
            if (isInsert)
            {

                sqlControl.Add(new Control()
                {
                    name = "Username",
                    columnName = "Username",
                    value = User.Identity.Name,
                    rowId = rowId
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "InsertDate",
                    name = "InsertDate",
                    label = "تاریخ اضافه",
                    value = localDateTime.Substring(0, 10)
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "InsertTime",
                    name = "InsertTime",
                    label = "ساعت اضافه",
                    value = localDateTime.Substring(11, 8)
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "EditDate",
                    name = "EditDate",
                    label = "تاریخ ویرایش",
                    value = localDateTime.Substring(0, 10)
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "EditTime",
                    name = "EditTime",
                    label = "ساعت ویرایش",
                    value = localDateTime.Substring(11, 8)
                });

            }
            else
            {
                sqlControl.Add(new Control()
                {
                    name = "UsernameEdit",
                    columnName = "UsernameEdit",
                    value = User.Identity.Name,
                    rowId = rowId
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "EditDate",
                    name = "EditDate",
                    label = "تاریخ ویرایش",
                    value = localDateTime.Substring(0, 10),
                    rowId = rowId
                });

                sqlControl.Add(new Control()
                {
                    type = (int)Forms.Control.ControlType.disable,
                    columnName = "EditTime",
                    name = "EditTime",
                    label = "ساعت ویرایش",
                    value = localDateTime.Substring(11, 8),
                    rowId = rowId
                });
            }
            return sqlControl;
        }
        /// <summary>
        /// Copies client values onto matching server controls by name and recurses through
        /// multi-row rows and dynamic-image groups. Server controls with no client counterpart keep
        /// their stored definition values.
        /// </summary>
        private void setControlValues(List<Control> serverControls, List<Control> controls)
        {
            if (serverControls != null)
            {
                foreach (var serverCnt in serverControls)
                {
                    var clientCnt = controls.FirstOrDefault(m => m.name.Equals(serverCnt.name));
                    // A missing client control leaves the server rowId unchanged.
                    serverCnt.rowId = clientCnt?.rowId ?? serverCnt.rowId;

                    if (clientCnt != null)
                    {
                        // The first stored row serves as the template. Each client row gets a deep
                        // copy of it, made through a JSON round trip, and has its values filled
                        // recursively. The result is one server row per client row, each with the
                        // server's control definitions.
                        if (serverCnt.type == (int)Forms.Control.ControlType.MultiRowForm)
                        {
                            var rows = serverCnt.multiRowForm.rows.First();
                            serverCnt.multiRowForm.deletedIds = clientCnt.multiRowForm.deletedIds;
                            serverCnt.multiRowForm.rows = new List<List<Control>>();
                            foreach (var clientRow in clientCnt.multiRowForm.rows)
                            {
                                var newRows = JsonConvert.DeserializeObject<List<Control>>(JsonConvert.SerializeObject(rows));
                                serverCnt.multiRowForm.rows.Add(newRows);
                                setControlValues(newRows, clientRow);
                            }
                        }
                        else if (serverCnt.type == (int)Forms.Control.ControlType.dynamic_image)
                        {
                            setControlValues(serverCnt.controlGroup.controls, clientCnt.controlGroup.controls);
                        }
                        else if (serverCnt.type == (int)Forms.Control.ControlType.calculate || serverCnt.type == (int)Forms.Control.ControlType.reverse_calculate)
                        {
                            serverCnt.rowId = clientCnt.rowId;
                            serverCnt.calculate.calculatedValue = clientCnt.calculate.calculatedValue;
                            if (string.IsNullOrEmpty(serverCnt?.calculate?.calculatedValue))
                            {
                                if (!string.IsNullOrEmpty(clientCnt?.value))
                                {
                                    serverCnt.calculate.calculatedValue = clientCnt?.value;
                                }
                            }
                        }
                        else if (serverCnt.type == (int)Forms.Control.ControlType.Image)
                        {
                            serverCnt.rowId = clientCnt.rowId;
                            serverCnt.attachment = clientCnt.attachment;
                        }
                        else
                        {
                            // Other controls take value, and dropdowns also take the client's
                            // listValue, which may be null.
                            serverCnt.rowId = clientCnt.rowId;
                            serverCnt.value = clientCnt.value;
                            if (serverCnt?.dropdown != null)
                            {
                                serverCnt.dropdown.listValue = clientCnt?.dropdown?.listValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps workflow instance ids to their form row ids, using a separate context. Instances
        /// with a null FormRowId give 0, and unknown ids are simply absent, so the result can be
        /// shorter than the input.
        /// </summary>
        private List<int> getRowId(List<int> instanceIds)
        {
            using (var context = new DashboardAppDataEntities())
            {
                return context.wrk_WorkflowInstances
                    .Where(m => instanceIds.Contains((int)m.Id))
                    .Select(m => m.FormRowId == null ? 0 : (int)m.FormRowId)
                    .ToList();
            }
        }

        /// <summary>
        /// Updates every row in ids with the same column values, adding
        /// UsernameEdit/EditDate/EditTime. It returns the first id. A parameter-substituted copy of
        /// the SQL is built only to be added to the error message when execution fails.
        /// </summary>
        private int updateRow(string tableName, List<Control> sqlControl, List<int> ids, bool batchEdit, BLL.Forms.Model model)
        {
            // In a batch edit, empty fields mean leave unchanged, so they are dropped before the
            // SET list is built.
            if (batchEdit)
            {
                sqlControl = sqlControl.Where(m => !string.IsNullOrEmpty(m.value)).ToList();
            }


            // Audit columns are appended after filtering, so they are always written.
            sqlControl = insertSystemControls(sqlControl, false, model);
            var assignments = string.Join(", ", sqlControl.Select((m, i) => $"[{m.columnName}] = @p{i}").ToArray());
            // Builds "Update [t] Set [A] = @p0, [B] = @p1 WHERE [id] IN( 3,7 )". The parameter
            // index follows the control's position in sqlControl.
            var sql = $"Update [{tableName}] Set {assignments} WHERE [{ model?.getColumnId() ?? "_id"}] IN( {string.Join(",", ids)} )";

            var param = new List<SqlParameter>();
            var index = 0;

            string sqlWithValues = sql;
            foreach (var m in sqlControl)
            {
                // Number fields must parse as decimal, otherwise the update is refused with a user
                // error.
                if (m.type == (int)Control.ControlType.number && m.getValue() != null)
                {
                    decimal n;
                    if (!decimal.TryParse(m.getValue(), out n))
                    {
                        throw new UserErrorException("مقدار وارد شده باید به صورت عددی باشد");
                    }
                }


                // Empty values are sent as DBNull, so clearing a field stores NULL.
                param.Add(new SqlParameter($"@p{index}", string.IsNullOrEmpty(m.getValue()) == false ? m.getValue() : (object)DBNull.Value));
                index++;
            }

            // Replacement runs from the highest parameter index down, so "@p1" does not match the
            // start of "@p10". With eleven parameters, @p10 is substituted before @p1. The list is
            // reversed back afterwards.
            param.Reverse();

            param.Select((c, i) =>
            {
                sqlWithValues = sqlWithValues.Replace("@p" + (param.Count - i - 1), string.IsNullOrEmpty(c.Value.ToString()) ? "null" : $"N'{c.Value.ToString()}'");
                return "";
            }).ToList();
            param.Reverse();

            try
            {
                Tables.ExecSqlCommand(sql, param, db, model, BLL.Log.LogManager.GetRouteInfo(this));


            }
            catch (Exception e)
            {
                throw new Exception(e.Message + " " + sqlWithValues);
            }

            // Returns the first target id, not a count of updated rows.
            return ids.First();
        }

        /// <summary>
        /// Inserts one row and returns its id. Auto-increment numbers and numbering counters are
        /// computed in SQL as max + 1. After the insert, numbering controls have their formatted
        /// text written back by an UPDATE built from their templates.
        /// </summary>
        private int insertRow(string tableName, List<Control> sqlControl, BLL.Forms.Model model)
        {
            sqlControl = insertSystemControls(sqlControl, true, model);
            // Numbering controls are moved to the end and turned into their counter column. Their
            // display column is filled by the UPDATE after the insert.
            var id_clauses = sqlControl.Where(m => m.type == (int)Control.ControlType.numbering).ToList();
            sqlControl = sqlControl.Where(m => m.type != (int)Control.ControlType.numbering).ToList();
            sqlControl.AddRange(id_clauses.Select(m => new Control {
                type = m.type,
                name = m.name,
                columnName = m.numbering.getCounterFieldName(m),
                numbering = m.numbering
            }));
            var all = Tables.GetAllControls(model);
            // Each column gets either a parameter "@p<i>" or a SQL expression. i is the position
            // in sqlControl, so parameter names can have gaps where expressions sit. For example,
            // [Title, Code(auto), Username] gives (@p0, isnull(...), @p2).
            var valuesClause = sqlControl.Select((m, i) =>
            {
                var isIdentityColumn = m.type == (int)Forms.Control.ControlType.number && m.validations?.autoIncrement == true;
                var isNumberingColumn = m.type == (int)Forms.Control.ControlType.numbering;
                var hasParam = !(isIdentityColumn || isNumberingColumn);

                var valueSql = "@p" + i;
                // An auto-increment number is the column's current maximum plus one. For an empty
                // table the seed is used.
                if (isIdentityColumn)
                {
                    valueSql = $"isnull( (select max(cast([{m.columnName}] as int)) + 1 from [{tableName}]) , {m.validations.autoIncrementSeed} )";
                }


                // The counter restarts per group. The where clause matches rows whose group
                // controls hold the same values, with "is null" for null values, and escapes
                // single quotes.
                if (isNumberingColumn)
                {
                    string where = "1=1";
                    if (m.numbering.groups?.Count > 0)
                    {
                        var matchedControls = m.numbering.groups.Select(mx => all.FirstOrDefault(x => x.name == mx)).ToList();
                        where = string.Join(" and ", matchedControls.Select(mx => $"[{mx.columnName}] {(mx.value == null ? " is null" : $" = N'{mx.value.Replace("'", "''")}'")}").ToList());
                    }

                    // The counter is the next value within the group, or numbering.start for the
                    // group's first row.
                    valueSql = $"isnull( (select max(cast([{m.numbering.getCounterFieldName(m)}] as bigint)) + 1 from [{tableName}] where {where}) , {m.numbering.start} )";
                }

                return new
                {
                    hasParam,
                    sql = valueSql,
                    control = m
                };
            }).ToList();

            var columns = string.Join(", ", valuesClause.Select(m => "[" + m.control.columnName + "]"));
            var values = string.Join(", ", valuesClause.Select(m => m.sql));
            var insertQuery = $"Insert Into [{tableName}] ({columns}) Values({values})";

            // Only plain columns get parameters, named exactly as their placeholder in the VALUES
            // list.
            List<SqlParameter> param = new List<SqlParameter>();
            foreach (var i in valuesClause)
            {
                if (i.hasParam)
                {
                    param.Add(new SqlParameter(i.sql, string.IsNullOrEmpty(i.control.getValue()) == false ? i.control.getValue() : (object)DBNull.Value));

                }
            }

            var id_col = model?.getColumnId() ?? "_id";
            // The new id comes from scope_identity. When the table has no identity column, the
            // largest id in the table is used instead.
            var id = int.Parse(Tables.ExecScalar($"{insertQuery}; select isnull(cast(scope_identity() as int), (select max([{id_col}]) from [{tableName}]))", param, db, model, BLL.Log.LogManager.GetRouteInfo(this)));


            // Mapped tables can leave the id column null. Each such row gets the next number after
            // id, one row per statement. For example, with id 40 and two null rows, they get 41
            // and 42, and the method then returns 42.
            if (model?.mapTable?.enable == true)
            {
                var empties = Tables.ExecList($"select * from [{tableName}] where [{id_col}] is null", new List<SqlParameter>(), db, model, BLL.Log.LogManager.GetRouteInfo(this));
                foreach (var row in empties)
                {
                    id++;
                    Tables.ExecSqlCommand($"update top(1) [{tableName}] Set [{id_col}] = {id} where [{id_col}] is null", new List<SqlParameter>(), db, model, BLL.Log.LogManager.GetRouteInfo(this));
                }
            }

            if (id_clauses.Count > 0)
            {
                var sets = id_clauses
                    .Select(m =>
                    {
                        var template = m.numbering.template;
                        // Quotes, semicolons and double dashes are stripped from the template
                        // before it is placed inside an N'...' literal.
                        template = template.Replace("'", "").Replace(";", "").Replace("--", "- -");
                        // @counter becomes a string concatenation with the counter column, so the
                        // value is read from the inserted row itself.
                        template = template.Replace("@counter", $"' + cast([{m.numbering.getCounterFieldName(m)}] as nvarchar) + N'");
                        // @field-N is replaced by that control's current value, with quotes
                        // doubled. An unknown field gives an empty string.
                        template = Regex.Replace(template, @"@(?<name>(field-\d+))", match =>
                        {
                            var name = match.Groups["name"]?.Value;
                            if (string.IsNullOrEmpty(name))
                            {
                                return "";
                            }
                            return all.FirstOrDefault(a => a.name == name)?.value?.Replace("'", "''") ?? "";
                        });

                        var persianCalendar = new PersianCalendar();
                        // Date tokens use the Persian calendar for today, with month and day
                        // padded to two digits. For example, template "INV-@year-@counter" with
                        // year 1403 and counter 7 stores "INV-1403-7".
                        template = template.Replace("@year", persianCalendar.GetYear(DateTime.Now).ToString());
                        template = template.Replace("@month", persianCalendar.GetMonth(DateTime.Now).ToString("00"));
                        template = template.Replace("@day", persianCalendar.GetDayOfMonth(DateTime.Now).ToString("00"));
                        template = template.Replace("@username", User.Identity.Name?.Replace("'", "''"));

                        return $"[{m.columnName}] = N'{template}'";
                    }).ToList();

                // Only the just-inserted row, matched by id, receives the formatted values.
                string updateQuery = $"update {tableName} set {string.Join(", ", sets)} where {id_col} = {id};";

                param = new List<SqlParameter>();

                Tables.ExecSqlCommand(updateQuery, param, db, model, BLL.Log.LogManager.GetRouteInfo(this));
            }


            return id;
        }

        /// <summary>
        /// Copies rows with a MERGE that inserts every matched source row, where a non-empty
        /// control value overrides the copied column. It then recurses into multi-select and
        /// multi-row child tables, using the old-to-new id map the MERGE returns. With haveMap, the
        /// source rows are children selected by their foreign key, and each copy's foreign key is
        /// set to its mapped destination parent id.
        /// </summary>
        private int CopyRow(BLL.Forms.Model model, string tableName, List<Control> sqlControl, List<Control> allControl, List<MergeModel> mergeModel, string idColumn = "_id", bool haveMap = false)
        {
            // Copies receive fresh Username, insert and edit stamps, not the source row's.
            sqlControl = insertSystemControls(sqlControl, true, model);
            var insertColumns = string.Join(", ", sqlControl.Select((m, i) => $"[{m.columnName}]").ToArray());
            // A column with an empty control value takes src.[column] from the source row, and a
            // non-empty one takes its parameter.
            var insertValues = string.Join(", ", sqlControl.Select((m, i) => string.IsNullOrEmpty(m.value) ? "src.[" + m.columnName + "]" : "@p" + i).ToArray());

            var dropSql = "";
            var mapSql = "";
            var mapSqlWith = "";
            var mapColum = "";
            // For child tables, a #map temp table of (sourceId, destinationId) pairs is joined on
            // the foreign-key column. The foreign-key column is then inserted with
            // src.destinationId, which re-parents each child copy under the new parent.
            if (haveMap)
            {
                var mapValues = string.Join(", ", mergeModel.Select(m => $"({m.sourceId}, {m.destinationId})").ToList());
                dropSql = $"drop table if exists #map; select * into #map from (values{ mapValues})as a(sourceId,destinationId)";
                mapSql = $" left join #map i on t.[{idColumn}] = i.sourceId";
                mapSqlWith = $", [{idColumn}]";
                mapColum = ", src.destinationId";
            }

            var ids = mergeModel.Select(m => m.sourceId).ToList();

            // The #ids table is created from a one-row select and then truncated, so its column
            // types exist before the OUTPUT clause fills it. "on 1=0" never matches, so every
            // source row takes the insert branch. OUTPUT records each source _id next to its new
            // _id, and the final select returns them as MergeModel rows.
            var sql = $@"
                   drop table if exists #ids;
	               select 1 as sourceId, 1 as destinationId into #ids;
	               truncate table #ids;
                   {dropSql}
	               merge into [{tableName}] t
	               using (select * from [{tableName}] t 
                          {mapSql}
                          where [{idColumn}] IN ({string.Join(",", ids)}) )as src
	               on 1=0
	               when not matched then 
	               insert({insertColumns} {mapSqlWith})values({insertValues} {mapColum})
	               output src._id as sourceId, inserted._id as destinationId into #ids;
	               select * from #ids;
                ";
            var param = new List<SqlParameter>();
            // Parameters are added only for controls with a value, keeping the index that
            // insertValues used.
            for (var i = 0; i < sqlControl.Count; i++)
            {
                var m = sqlControl[i];
                if (!string.IsNullOrEmpty(m.value))
                {
                    param.Add(new SqlParameter("@p" + i, string.IsNullOrEmpty(m.getValue()) == false ? m.getValue() : (object)DBNull.Value));
                }
            }

            var map = db.Database.SqlQuery<MergeModel>(sql, param.ToArray()).ToList();


            // Multi-select values are copied by mapping the foreign key only. The single control
            // has a null value, so its column is copied from the source link row.
            allControl.Where(m => m.type == (int)Forms.Control.ControlType.dropdown && m.dropdown.multiSelectDropdown).ToList().ForEach(m =>
            {
                var subTablename = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                var foreignColumnName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);

                var row = new List<Control>() {
                        new Control()
                        {
                            name = m.name,
                            value = null,
                            columnName = m.columnName
                        }
                    };

                CopyRow(model, subTablename, row, row, map, foreignColumnName, true);
            });

            allControl.Where(m => m.type == (int)Forms.Control.ControlType.MultiRowForm).ToList().ForEach(m =>
            {
                var subTablename = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                var foreignColumnName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);
                var row = m?.multiRowForm?.rows?.FirstOrDefault();
                // In matrix mode, the first two row controls are cleared, so their columns are
                // copied from the source rows, not taken from the template row.
                var uiConfig = JsonConvert.DeserializeAnonymousType(m.uiConfigSerialized, new { matrixMode = (bool?)false });
                if (uiConfig.matrixMode == true)
                {
                    row[0].value = null;
                    row[1].value = null;
                }

                var newRow = row.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() { x }).ToList();

                CopyRow(model, subTablename, newRow, newRow, map, foreignColumnName, true);
            });

            // Returns the first source id from mergeModel, not a newly inserted id.
            return ids.First();
        }

        /// <summary>
        /// One source-to-destination id pair. Its property names match the columns selected from
        /// #ids, so SqlQuery can map the result rows.
        /// </summary>
        public class MergeModel
        {
            public int sourceId { get; set; }
            public int destinationId { get; set; }
        }

        /// <summary>
        /// Deletes child rows by _id. A null or empty list sends no statement.
        /// </summary>
        private void deleteRowById(List<int> deleted, string tableName)
        {
            if (deleted?.Count == 0 || deleted == null)
            {
                return;
            }

            var q = $@"Delete from [{tableName}] where _id in ({string.Join(", ", deleted)})";
            db.Database.ExecuteSqlCommand(q);
        }

        /// <summary>
        /// Resolves the row ids behind a chart selection. The chart placement is looked up by
        /// chartInPageId, and its data query is run synchronously with the user's filters and no
        /// row limit. Its "formIds" entry is read as an object array of ints.
        /// </summary>
        private List<int> getIdsFromChart(BLL.Forms.Filters filters)
        {
            var chartInPage = db.tbl_Menu_Chart.Find(filters.chartInPageId);

            Dictionary<string, dynamic> chartData = null;
            // The controller call is asynchronous and is waited on from a thread-pool task.
            // chartData is set before Wait returns.
            Task.Run(async delegate
            {
                chartData = await new ChartDataController().getData(new BLL.Process.ChartDataModel()
                {
                    chartId = chartInPage.ChartId,
                    filterUsername = User.Identity.Name,
                    variableUsername = User.Identity.Name,

                    userControlFilter = filters?.userControlFilter,
                    otherFilters = filters?.otherFilters,

                    getQuery = true,
                    rowCount = int.MaxValue

                });
            }).Wait();

            // Duplicate ids are removed, so a row appearing in several chart lines is edited or
            // deleted once.
            return ((object[])chartData["formIds"]).Select(m => (int)m).Distinct().ToList();
        }
    }
}
