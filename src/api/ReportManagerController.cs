/*
 * Manages report templates (.frx files) attached to forms. It lists templates, downloads either a
 * default layout generated from a form or a stored template, uploads, renames and deletes
 * templates, and renders a form row to PDF through a chosen template. Every action builds route
 * info and passes through checkPermission, which enforces inbox permissions only for the Form
 * scope. Templates are tbl_ReportTemplates rows keyed by ObjectId and Scope, with the raw file
 * bytes held in Data. Downloads share one attachment response shape, named after the form or
 * template.
 */
using BLL.Forms;
using BLL.FormManager;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.FastReport;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using BLL;

namespace Web.api
{
    public class ReportManagerController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Request body for saveChange, holding the id of the template to rename and its new name.
        /// </summary>
        public class ChangeModel
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Only the Form scope is mapped to an inbox permission on the form id for the requested
        /// action, via HasPermissionForActionWithException. For any other scope this method checks
        /// nothing.
        /// </summary>
        public void checkPermission(LogManager.RouteInfo info, int id, int scope, int action)
        {
            if (scope == ScopeAccess.Form)
                Permissions.HasPermissionForActionWithException((int)PermissionItemAccess.Inbox, id, action, info.username, info);
        }

        [HttpGet]
        public IHttpActionResult getTemplates(int id, int scope)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            // Listing a form's templates needs the Detail action.
            checkPermission(routeInfo, id, scope, (int)Actions.Detail);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Projects only metadata columns, so the stored file bytes are never loaded for a
                // listing.
                var lst = db.tbl_ReportTemplates.Where(m => m.ObjectId == id && m.Scope == scope)
                            .Select(m => new { m.Id, m.Name, m.FileName, m.Owner, m.DateTime }).ToList();

                // Owner ids are collected so that all owners can be resolved in one extra query
                // rather than one query per template.
                var owners = lst.Select(m=>m.Owner).ToList();
                var ownersName = db.security_Users.Where(m => owners.Contains(m.Id))
                    .Select(m => new {m.FirstName,m.LastName,m.Username,m.Id}).ToList();


                // Replaces each owner id with a username; an owner with no matching user row
                // yields a null Owner.
                var templates = lst.Select(m => new
                {
                    m.Id,
                    m.Name,
                    m.DateTime,
                    m.FileName,
                    Owner = ownersName.FirstOrDefault(x=>x.Id == m.Owner)?.Username
                }).ToList();


                return Ok(new { templates = templates });
            }

        }

        [HttpGet]
        public System.Net.Http.HttpResponseMessage getDefaultFrx(int id, int scope)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            // Fetching the generated default layout needs the Add action.
            checkPermission(routeInfo, id, scope, (int)Actions.Add);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // These defaults apply to scopes other than Form, which get an empty file named
                // file.frx.
                string fileName = "file";
                byte[] data = new byte[0];

                if (scope == ScopeAccess.Form)
                {
                    tbl_Forms form = db.tbl_Forms.Find(id);
                    // The layout bytes are generated from the form definition, and the download
                    // takes the form's name.
                    data = exportPdf.createfrxBaseOnForm(routeInfo, form);
                    fileName = form.Name;
                }

                var result = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);

                result.Content = new System.Net.Http.ByteArrayContent(data);
                result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = fileName + ".frx";
                // Every download uses this shape: an attachment named after the source, plus the
                // .frx extension and content type.
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/frx");
                return result;
            }
        }


        [HttpGet]
        public System.Net.Http.HttpResponseMessage getFrx(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                string fileName = "file";
                byte[] data = new byte[0];
                var template = (from m in db.tbl_ReportTemplates where m.Id == id select m).FirstOrDefault();

                data = template.Data;

                // Permission is checked against the template's own object and scope rather than
                // any id the client supplies.
                checkPermission(routeInfo, template.ObjectId.Value, template.Scope.Value, (int)Actions.Add);


                // For form templates, the stored bytes are passed to updateDataConnection together
                // with a freshly generated layout for the same form. If that call throws, data
                // still holds the stored bytes, and those are sent.
                if (template.Scope == ScopeAccess.Form)
                {
                    var form = db.tbl_Forms.Find(template.ObjectId);
                    var formFrx = exportPdf.createfrxBaseOnForm(routeInfo, form);

                    try
                    {
                        data = exportPdf.updateDataConnection(formFrx, data);
                    }
                    catch (Exception ex)
                    {
                    }
                }


                fileName = template.Name;

                // A null, empty or whitespace-only name becomes "template", giving template.frx.
                if (string.IsNullOrEmpty(fileName?.Trim()))
                    fileName = "template";


                var result = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
                result.Content = new System.Net.Http.ByteArrayContent(data);
                result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = fileName + ".frx";
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/frx");
                return result;
            }
        }


        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult uploadFrx()
        {
            var routeInfo = LogManager.GetRouteInfo(this);


            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var req = System.Web.HttpContext.Current.Request;
                // A missing id or formId field parses as 0, and an id of 0 leads to a new template
                // below. A non-numeric value makes int.Parse throw.
                var templateId = int.Parse(req.Form["id"]?.ToString() ?? "0");
                int formId = int.Parse(req.Form["formId"]?.ToString() ?? "0");
                var templateName = req.Form["name"]?.ToString();
                checkPermission(routeInfo, formId, ScopeAccess.Form, (int)Actions.Add);

                var form = db.tbl_Forms.FirstOrDefault(m => m.Id == formId);

                var user = Users.getUserByUsername(User.Identity.Name);
                // Besides the scope check, the caller needs both the Add and WriteAccess inbox
                // permissions on the form.
                Permissions.HasPermissionForActionWithException((int)PermissionItemAccess.Inbox, formId, (int)Actions.Add, User.Identity.Name, routeInfo);

                Permissions.HasPermissionForActionWithException((int)PermissionItemAccess.Inbox, formId, (int)Actions.WriteAccess, user.Username, null);


                var userRoles = user.security_Roles.Select(m => m.Id).ToList();

                var model = JsonConvert.DeserializeObject<Model>(form.Detail);


                // Check File Type
                if (Path.GetExtension(req.Files[0].FileName)?.ToLower() != ".frx")
                    throw new UserErrorException("فرمت فایل انتخابی صحیح نیست");



                // The upload is written to a per-user file so that checkVirus can scan it. The
                // bytes are then read back and the file is deleted before the content check.
                var fileName = ChartsController.getFileName(User.Identity.Name, "form-frx");

                using (var fileStream = System.IO.File.Create(fileName))
                {
                    // Rewinds the input stream so that the copy starts at the first byte even if
                    // the stream was read earlier.
                    req.Files[0].InputStream.Seek(0, System.IO.SeekOrigin.Begin);
                    req.Files[0].InputStream.CopyTo(fileStream);
                }


                UploadController.checkVirus(fileName);



                byte[] data = System.IO.File.ReadAllBytes(fileName);

                System.IO.File.Delete(fileName);

                // Beyond the .frx extension, the content itself must be recognised as txt or xml,
                // otherwise the same user error is raised.
                if (!FileHelper.CheckFileExtension(data, new List<string>
                {
                    "txt",
                    "xml"
                }))
                {
                    throw new UserErrorException("فرمت فایل انتخابی صحیح نیست");
                }


                var template = new tbl_ReportTemplates();


                // A positive id edits the existing row after checking permission on that row's own
                // object and scope. Otherwise a new row is added and stamped with its creation
                // time and owner, which later edits never change.
                if (templateId > 0)
                {
                    template = db.tbl_ReportTemplates.FirstOrDefault(m => m.Id == templateId);
                    checkPermission(routeInfo, template.ObjectId.Value, template.Scope.Value, (int)Actions.Add);
                }
                else
                {
                    db.tbl_ReportTemplates.Add(template);
                    template.DateTime = DateTime.Now;
                    template.Owner = user.Id;
                }


                // Both paths then overwrite the name, bytes, scope and form id, so an edit also
                // ties the template to this request's formId.
                template.Name = templateName;
                template.Data = data;
                template.Scope = ScopeAccess.Form;
                template.ObjectId = formId;
                template.UpdateDateTime = DateTime.Now;

                // Saving assigns the Id of a newly added row, and that Id is returned so the
                // client can refer to the new template.
                db.SaveChanges();


                return Ok(new { id = template.Id });
            }
        }


        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult deleteFrx(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                // The template is loaded first so that permission is checked against the form it
                // belongs to.
                var template = db.tbl_ReportTemplates.FirstOrDefault(m=>m.Id == id);
                checkPermission(routeInfo, template.ObjectId.Value, template.Scope.Value, (int)Actions.Add);


                db.tbl_ReportTemplates.Remove(template);
                db.SaveChanges();
                return Ok(new { id = id });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult saveChange(ChangeModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                var template = (from m in db.tbl_ReportTemplates where m.Id == model.id select m).FirstOrDefault();

                checkPermission(routeInfo, template.ObjectId.Value, template.Scope.Value, (int)Actions.Add);

                // Renaming changes only Name; the data, owner and timestamps stay as they are.
                template.Name = model.name;

                db.SaveChanges();
                return Ok(new { id = template.Id });
            }
        }

        [HttpGet]
        public System.Net.Http.HttpResponseMessage ExportPdfFromForm(int templateId, int formId, int rowId)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var form = db.tbl_Forms.Find(formId);
                // Renders the given form row through the chosen template into PDF bytes.
                var data = exportPdf.createPdfOnFormRow(routeInfo, form, rowId, templateId);


                // Exporting needs the Detail action on the form.
                checkPermission(routeInfo, formId, ScopeAccess.Form, (int)Actions.Detail);

                var result = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
                result.Content = new System.Net.Http.ByteArrayContent(data);
                result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
                // The PDF is named after the form rather than the template.
                result.Content.Headers.ContentDisposition.FileName = form.Name + ".pdf";
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
                return result;
            }
        }
    }

}
