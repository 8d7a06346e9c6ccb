/*
 * Handles creating, editing and deleting chart comments for the signed-in user. Each write action
 * first checks that the application license includes chart comments. It then works through one
 * entity context held by the controller, checks that the caller owns the comment, saves, and logs
 * a description plus a JSON snapshot of the old and new state. Save both creates and updates,
 * depending on the incoming id. Delete also removes every reply below the comment, found by
 * walking its child collections.
 */
using BLL.Log;
using BLL.Process;
using static BLL.Process.CommentUtils;
using BLL.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using static Web.WebApiConfig;

namespace Web.api{ 
    public class ChartCommentsController : ApiController
    {
        /// <summary>
        /// The context lives as long as the controller instance, so all Find, Add and SaveChanges
        /// calls within a request share one change tracker.
        /// </summary>
        EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
        [HttpGet]
        public IHttpActionResult Get(bool JusetEdit=false)
        {
            return Ok();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Save(CommentModel model)
        {
            // The license check runs before the permission check, so an unlicensed install fails
            // with a plain Exception whatever the caller's rights.
            CheckLicense();
            var routeInfo = LogManager.GetRouteInfo(this);
            // Requires Operation permission on the target chart and throws when it is denied
            // rather than returning a result.
            Permissions.HasPermissionForActionWithException((int)ObjectType.Chart, model.chartId, (int)Permissions.Action.Operation, User.Identity.Name, routeInfo);

            CommentInfo old = null;
            EDMs.tbl_Comments cmt;
            // An id above zero means an update: the row is loaded and snapshotted into old for the
            // log. Zero or less creates a new tracked row that gets its key on SaveChanges.
            if (model.id > 0)
            {
                cmt = db.tbl_Comments.Find(model.id);
                old = cmt == null ? null : new CommentInfo(cmt);
            }
            else
            {
                cmt = new EDMs.tbl_Comments();
                db.tbl_Comments.Add(cmt);
            }
           
            var user = Users.getUserByUsername(User.Identity.Name);
            // For an update whose id matches no row, cmt is null, so the null-propagated owner id
            // can't equal user.Id and this throws.
            if (model.id > 0 && cmt?.security_Users1?.Id != user.Id)
                throw new SolmerioException("رد دسترسی", "این کامنت مربوط به شما نیست");
            // Where entries with a null or empty Value are dropped, and the rest are sorted before
            // hashing into WhereHash.
            var where = model?.where?.Where(m => m.Value?.Count > 0).ToList();
            string wherehash = CommentUtils.getHashFromWhere(CommentUtils.SortWhereList(where));
            cmt.DatasourceId = model.datasourceId;
            cmt.ChartId = model.chartId;
            cmt.DashboardId = model.dashboardId;
            var chart = db.tbl_Charts.Find(model.chartId);
            // Chart and data source versions are copied so the comment records what it was made
            // against; DashboardVersion is fixed at 1.
            cmt.ChartVersion = chart.Version;
            cmt.DashboardVersion = 1;
            var ds = db.tbl_DataSources.Find(model.datasourceId);
            cmt.DatasourceVersion = ds.Version;
            cmt.WhereHash = wherehash;
            cmt.Data = model.input;
            cmt.Dimention = model.dimention;
            // Filters keeps the full where list, including the empty entries that the hash above
            // leaves out.
            cmt.Filters = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                userControlFilter = model.userControlFilter,
                drillDown=model.drillDown,
                otherFilters = model.otherFilters,
                userVariable=model.userVariable,
                where = model.where
            });
            cmt.Owner = user.Id;
            cmt.Comment = model.comment;
            // A parentId of zero or less stores null, making a top-level comment; a positive value
            // makes it a reply.
            cmt.ParentId = model.parentId <= 0 ? (int?)null : model.parentId;
            // Both dates are reset on every save, updates included.
            cmt.CreateDate = DateTime.Now;
            cmt.EditedDate = DateTime.Now;
            cmt.Label = model.label;
            cmt.Measure = model.measure;
            cmt.Value = model.value;
            try
            {
                db.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                // Validation failures come back as a 200 carrying the error collection, so callers
                // must inspect the body.
                return Ok(ex.EntityValidationErrors);
            }
            // Loads the owner navigation explicitly so it is populated before the comment is
            // turned into CommentInfo.
            db.Entry(cmt).Reference(c => c.security_Users1).Load();
            // The log action is New or Edit, by the same id test; old is null for new comments.
            await LogManager.Instance.Log(this, "Comment", model.id > 0 ? "Edit" : "New", "Ok", db.tbl_Charts.Find(cmt.ChartId).Name + " / " + model.label + " / " + model.measure + " / " + model.comment,Newtonsoft.Json.JsonConvert.SerializeObject(new {Model=model,Old=old}));
            return Ok(new CommentInfo(cmt));
        }

        private void CheckLicense()
        {
            var license =BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            if (!license.CommentOnChart)
                throw new Exception("ماژول کامنت روی نمودار باید به برنامه اضافه شود");
        }

        /// <summary>
        /// Depth-first walk: a comment A with reply B, which has reply C, yields [A, B, C], so each
        /// parent precedes its replies.
        /// </summary>
        public void addRecursive(List<EDMs.tbl_Comments> list,EDMs.tbl_Comments c)
        {
            list.Add(c);
            c.tbl_Comments1?.ToList().ForEach(m => addRecursive(list, m));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<CommentInfo> Delete(int id)
        {
            CheckLicense();
            var cmt = db.tbl_Comments.Find(id);
            var old = new CommentInfo(cmt);
            var user = Users.getUserByUsername(User.Identity.Name);
            // The chart is fetched before removal so its name can go into the log.
            var chart = db.tbl_Charts.Find(cmt.ChartId);
            if (cmt?.security_Users1?.Id != user.Id)
                throw new SolmerioException("رد دسترسی", "این کامنت مربوط به شما نیست");
            var list = new List<EDMs.tbl_Comments>();
            addRecursive(list, cmt);
            // The comment and all its descendants are removed in one SaveChanges.
            db.tbl_Comments.RemoveRange(list);
            db.SaveChanges();
            await LogManager.Instance.Log(this, "Comment", "Delete", "Ok", chart?.Name + " / " + cmt.Label + " / " + cmt.Measure + " / " + cmt.Comment, Newtonsoft.Json.JsonConvert.SerializeObject(cmt));
            return old;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<CommentInfo> Edit(int id,string text,string label,string measure,double value)
        {
            CheckLicense();
            var cmt = db.tbl_Comments.Find(id);
            var old = new CommentInfo(cmt);
            var user = Users.getUserByUsername(User.Identity.Name);
            if (cmt?.security_Users1?.Id != user.Id)
                throw new SolmerioException("رد دسترسی", "این کامنت مربوط به شما نیست");
            cmt.Comment = text;
            cmt.Label = label;
            cmt.Measure = measure;
            cmt.Value = value;
            db.SaveChanges();
            await LogManager.Instance.Log(this, "Comment", "Edit", db.tbl_Charts.Find(cmt.ChartId).Name + " / " + cmt.Label + " / " + cmt.Measure + " / " + cmt.Comment, Newtonsoft.Json.JsonConvert.SerializeObject(new { Model=new CommentInfo(cmt) ,Old= old}));
            return new CommentInfo(cmt);
        }
        /// <summary>
        /// The request body for Save. An id of zero or less creates, and a parentId of zero or less
        /// means top level.
        /// </summary>
        public class CommentModel
        {
            public int id { get; set; }
            public int chartId { get; set; }
            public int dashboardId { get; set; }
            public int datasourceId { get; set; }
            public List<UsersProperty> userVariable { get; set; }
            public List<Filter> otherFilters { get; set; }
            public List<UserControlFilter> userControlFilter { get; set; }
            public List<KeyValue> drillDown { get; set; }
            public List<UsersProperty> where { get; set; }
            public string input { get; set; }
            public string dimention { get; set; }
            public string measure { get; set; }
            public string label { get; set; }
            public float value { get; set; }
            public string comment { get; set; }
            public int parentId { get; set; }
        }
    }

}
