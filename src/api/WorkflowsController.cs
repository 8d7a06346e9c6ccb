/*
 * Exposes web API actions for workflow definitions in wrk_Workflows: listing all of them or only
 * those the current user may start, reading, saving, copying, deleting and starting. Save is the
 * main path. It stores the name and raw model text, reads the form id from that JSON, and parses
 * the model into elements. It then updates initiators and state names and creates two datasources,
 * all inside one database transaction. After data is written, save and copy both call
 * DatasourceColumnsInterRelation.CalculateRules.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Workflow;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace Web.api
{
    public class WorkflowsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult get(string q = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                var tasks = db.wrk_Workflows.Select(m => new { id = m.Id, name = m.Name, form = m.Form});
                // A null or empty q returns every workflow. Otherwise Entity Framework translates
                // Contains into a substring match on the name.
                if (!String.IsNullOrEmpty(q)) tasks = tasks.Where(m => m.name.Contains(q));
                return Ok(new { items = tasks.ToList() });
            }
        }

        [HttpGet]
        public IHttpActionResult getForCreate(string q = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                var userRoles = user.security_Roles.Select(m => m.Id).ToList();
                
                // The user may start a workflow if any initiator row names one of the user's role
                // ids or the user directly. A null RoleId is compared as 0.
                var pIds = db.wrk_WorkflowInitiators.Where(m => userRoles.Contains(m.RoleId??0) || m.UserId == user.Id)
                    .Select(m => m.ProcessId).ToList();
                
                // An initiator's ProcessId is matched against the workflow Id. The in-memory id
                // list is sent into the query as an IN list.
                var tasks = db.wrk_Workflows.Select(m => new { id = m.Id, name = m.Name, form = m.Form})
                    .Where(m => pIds.Contains(m.id));
                if (!String.IsNullOrEmpty(q)) tasks = tasks.Where(m => m.name.Contains(q));
                return Ok(new { items = tasks.ToList() });
            }
        }

        [HttpGet]
        public IHttpActionResult get(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                // For an unknown id FirstOrDefault yields null, and that null is what Ok returns.
                var workflow = db.wrk_Workflows.Where(m => m.Id == id).Select(m => new { id = m.Id, name = m.Name, model = m.Model})
                    .FirstOrDefault();

                return Ok(workflow);
            }
        }

        [HttpPost]
        public IHttpActionResult save([FromBody] Model model)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);

                // If model.id matches no row, including 0, a new workflow is created with a create
                // stamp. Otherwise the edit stamps are set.
                var w = db.wrk_Workflows.FirstOrDefault(m => m.Id == model.id);
                if (w == null)
                {
                    w = new wrk_Workflows();
                    w.CreateDate = DateTime.Now;
                    w.Owner = user.Id;
                    db.wrk_Workflows.Add(w);
                }
                else
                {
                    w.EditDate = DateTime.Now;
                    w.EditUser = user.Id;
                }

                w.Name = model.name;
                w.Model = model.model;

                // Only settings.main_process.form is read, using an anonymous template. Missing
                // objects come back null, so the null-conditional chain below falls back to 0. For
                // example, {"settings":{"main_process":{"form":12}}} gives Form 12, while {} gives
                // 0.
                var modelJson = JsonConvert.DeserializeAnonymousType(model.model,
                    new { settings = new { main_process = new { form = 0} } });
                

                w.Form = modelJson?.settings?.main_process?.form ?? 0;

                // The transaction spans both SaveChanges calls and the helper work. A throw
                // anywhere in the try block, including the unnamed-task check, rolls back whatever
                // was already written.
                var transaction = db.Database.BeginTransaction();

                try
                {
                    var processModel = ProcessModel.Parse(model.model);
                    var elements = WorkflowHelper.getModelElements(processModel?.xml);
                    

                    WorkflowHelper.SetInitiators(db, w, processModel, elements);

                    // Any user task with an empty name aborts the save before the first
                    // SaveChanges.
                    if (elements.tasks.Any(m=>m.type == WorkflowHelper.TaskElement.TaskType.UserTask && String.IsNullOrEmpty(m.name)))
                    {
                        throw new Exception("تمام وظایفی که تعریف کرده‌اید باید دارای نام باشند. برای ایجاد نام روی وظیفه دوباره کلیک کنید.");
                    }


                    // This first save runs before addStateNames and the datasource creation, so a
                    // new workflow already has its database Id when they receive it.
                    db.SaveChanges();
                    WorkflowHelper.addStateNames(db, w, elements);

                    //create universal datasource
                    var universaldatasourceid = WorkflowHelper.CreateDatasourceFromForm(db, "کارتابل جامع", user.Id, null, w, true);
                    // Two datasources are built from the form. This one has a fixed name and
                    // passes true as the last argument; the next is named after the workflow and
                    // passes false. Both ids are stored by the second SaveChanges.
                    w.DatasourceUniversal = universaldatasourceid;

                    var datasourceid = WorkflowHelper.CreateDatasourceFromForm(db, "کارتابل - " + model.name, user.Id, null, w, false);
                    w.Datasource = datasourceid;

                    db.SaveChanges();
                    transaction.Commit();
                }
                catch (Exception)
                {
                    // Rethrowing keeps the original exception for the caller, and model.id is left
                    // unchanged.
                    transaction.Rollback();
                    throw;
                }

                model.id = w.Id;
            }
            // This runs after the context is disposed and outside the transaction, so it is
            // reached only when the save committed.
            DatasourceColumnsInterRelation.GetInstance(null).CalculateRules(null);
            return Ok(model);
        }

        [HttpPost]
        public IHttpActionResult copy(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);

                // The copy is a new row with the source name prefixed and the same Model and Form.
                // Only these fields are set, with no initiators, state names or datasources.
                var source = db.wrk_Workflows.FirstOrDefault(m => m.Id == id);

                var w = new wrk_Workflows();
                w.CreateDate = DateTime.Now;
                w.Owner = user.Id;
                db.wrk_Workflows.Add(w);
                w.EditDate = DateTime.Now;
                w.EditUser = user.Id;
                w.Name = "تکرار " + source.Name;
                w.Model = source.Model;
                w.Form = source.Form;

                db.SaveChanges();
                DatasourceColumnsInterRelation.GetInstance(null).CalculateRules(null);

                return Ok(new { id = w.Id, name = w.Name, model = w.Model });
            }
        }


        [HttpPost]
        public void delete(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var route = LogManager.GetRouteInfo(this);
                var user = Users.getUserByUsername(User.Identity.Name);

                var w = db.wrk_Workflows.FirstOrDefault(m => m.Id == id);

                // An unknown id returns silently with nothing deleted.
                if (w == null) return;

                // Before the row is removed, the workflow's Datasource is deleted through
                // DataSources, with null passed as 0, and the assignees datasource through
                // WorkflowHelper.
                DataSources.DeleteDataSource(w.Datasource ?? 0, user.Username, false, route);
                WorkflowHelper.DeleteAssigneesDatasource(db, w);

                db.wrk_Workflows.Remove(w);
                db.SaveChanges();
            }
        }


        [HttpGet]
        public IHttpActionResult start(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                // Starting is handed to a new Engine instance with just the workflow id.
                var e = new Engine();
                e.startWorkflow(id);
            }
            return Ok();
        }

        /// <summary>
        /// Request body for save: model is the workflow JSON text, stored as is and parsed for the
        /// form id and the process model.
        /// </summary>
        public class Model
        {
            public long id { get; set; }
            public string name { get; set; }
            public string model { get; set; }

        }
    }
}
