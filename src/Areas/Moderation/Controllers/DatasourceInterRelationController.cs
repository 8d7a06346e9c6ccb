/*
 * Maintains named relations between pairs of data sources. Index and Get list the relation
 * definitions the user may change, and Save checks a definition before storing it. Save writes one
 * meta row plus one relation row per join condition, all inside a transaction. Delete removes meta
 * rows together with their relation rows. Every action shares one database context per controller
 * instance. After any change, both affected data sources are re-indexed and the relation rules are
 * recalculated, so those calls must come after the database work is committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Web.Areas.Moderation.Controllers
{
    public class DatasourceInterRelationController : Controller
    {
        /// <summary>
        /// Shared by every action and helper here, so changes queued by a helper are saved by
        /// whichever SaveChanges call runs next on this instance.
        /// </summary>
        private EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
        /// <summary>
        /// Turns meta rows into the JSON embedded in the Index view, and turns the request model
        /// into the text stored in the meta Data column.
        /// </summary>
        private System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Gathers every data source id on either side of any relation and keeps those the user may
        /// change. It then shows each meta row that has at least one relation touching a permitted
        /// source. A meta row whose relations all involve forbidden sources is hidden.
        /// </summary>
        public ActionResult Index()
        {
            BLL.Log.LogManager.GetRouteInfo(this);
            // Left and right ids are read in two queries and merged; duplicates are removed before
            // the permission call.
            List<int> allIds = db.tbl_DatasourceInterRelation.Select(m => m.LeftDatasourceId).ToList();
            List<int> rightIds = db.tbl_DatasourceInterRelation.Select(m => m.RightDatasourceId).ToList();
            allIds.AddRange(rightIds);
            List<int> allPer = BLL.Security.Permissions.HasPermissionForAction(
                 BLL.Security.Functionalities.CanChangeDatasourceDefinition, allIds.Distinct().ToList(), EDMs.DatasourceTypes.Main,
                 User.Identity.Name, null
             );
            List<int> perMeta = db.tbl_DatasourceInterRelation.Where(m => allPer.Contains(m.LeftDatasourceId) || allPer.Contains(m.RightDatasourceId)).Select(m => m.DatasourceInterRelationMetaId).ToList();

            // The id is cast to int to compare with perMeta, so Id is wider than int here.
            var meta = db.tbl_DatasourceInterRelationMeta.Select(m => new { id = m.Id, data = m.Data }).Where(m => perMeta.Contains((int)m.id)).ToList();
            ViewBag.list = new HtmlString(serializer.Serialize(meta));
            return View();

        }

        /// <summary>
        /// Applies the same permission filtering as Index but returns the rows as JSON, and fails
        /// with a user error when the license lacks dynamic relations.
        /// </summary>
        [HttpGet]
        public JsonResult Get()
        {
            List<int> allIds = db.tbl_DatasourceInterRelation.Select(m => m.LeftDatasourceId).ToList();
            List<int> rightIds = db.tbl_DatasourceInterRelation.Select(m => m.RightDatasourceId).ToList();
            allIds.AddRange(rightIds);
            if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseDynamicRelation)
                throw new BLL.Process.UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

            List<int> allPer = BLL.Security.Permissions.HasPermissionForAction(
                BLL.Security.Functionalities.CanChangeDatasourceDefinition, allIds.Distinct().ToList(), EDMs.DatasourceTypes.Main,
                 User.Identity.Name, null
             );
            List<int> perMeta = db.tbl_DatasourceInterRelation.Where(m => allPer.Contains(m.LeftDatasourceId) || allPer.Contains(m.RightDatasourceId)).Select(m => m.DatasourceInterRelationMetaId).ToList();

            var meta = db.tbl_DatasourceInterRelationMeta.Select(m => new { id = m.Id, data = m.Data }).Where(m => perMeta.Contains((int)m.id)).ToList();
            return Json(new
            {
                data = meta
            }, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// One column taken from a schema table row: ColumnName, DataTypeName and ColumnSize.
        /// </summary>
        public class TableColumn
        {
            public string Name { get; set; }
            public string SqlType { get; set; }
            public int Size { get; set; }
        }
        /// <summary>
        /// A column counts as used when its name, taken as a regular expression, matches anywhere
        /// in the formula after quoted literals are removed. Escaped quote pairs are dropped first
        /// so a literal cannot end early. Example: "'it''s' + name" becomes "'its' + name", then "
        /// + name", so a column called name is returned. ColumnSize must parse as an int or
        /// int.Parse throws.
        /// </summary>
        public static List<TableColumn> GetColumnInFormula(string formula, DataTable schema)
        {
            var strippedFormula = Regex.Replace(formula.Replace("''", ""), @"'[^']*'", "");
            return schema.AsEnumerable().Where(n => Regex.IsMatch(strippedFormula, n["ColumnName"].ToString())).Select(n => new TableColumn
            {
                Name = n["ColumnName"].ToString(),
                SqlType = n["DataTypeName"].ToString(),
                Size = int.Parse(n["ColumnSize"].ToString())
            }).ToList();
        }
        /// <summary>
        /// The checks run in order: at least one condition, license, and change permission on both
        /// sources. Then no condition may use a max-size text or binary column, and every free-text
        /// formula must contain an [idN] prefix. Only after that is anything written. A definition
        /// with id 0 is created; any other id is replaced.
        /// </summary>
        [HttpPost]
        public JsonResult Save(model data)
        {

            try
            {
                var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
                // An empty condition list is rejected here, which also guarantees that addToDb has
                // a first row to pass to the OLAP layer.
                if (data.conditions == null || data.conditions.Count == 0)
                    return Json(new
                    {
                        isSuccess = false,
                        message = string.Format("حداقل یک شرط باید تعریف شده باشد")
                    });

                if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseDynamicRelation)
                    throw new BLL.Process.UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

                // These calls throw when permission is missing; the exception is not a validation
                // error, so it leaves the action rather than being turned into JSON.
                BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Functionalities.CanChangeDatasourceDefinition, data.left, EDMs.DatasourceTypes.Main, User.Identity.Name, routeInfo);
                BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Functionalities.CanChangeDatasourceDefinition, data.right, EDMs.DatasourceTypes.Main, User.Identity.Name, routeInfo);

                var leftSource = db.tbl_DataSources.Find(data.left);
                var rightSource = db.tbl_DataSources.Find(data.right);

                var leftSchema = new DataSet();
                // The Schema column holds DataSet XML; its SchemaTable has one row per column,
                // with ColumnName, DataTypeName and ColumnSize.
                var reader = new StringReader(leftSource.Schema);
                leftSchema.ReadXml(reader);
                var leftTable = leftSchema.Tables["SchemaTable"];
                var leftColumnsList = leftTable.AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();

                var rightSchema = new DataSet();
                var rightReader = new StringReader(rightSource.Schema);
                rightSchema.ReadXml(rightReader);
                var rightTable = rightSchema.Tables["SchemaTable"];
                var rightColumnsList = rightTable.AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();

                foreach (var item in data.conditions)
                {
                    // A free-text side is parsed as a formula; otherwise the chosen column name is
                    // matched as if it were a formula.
                    var lformula = item.left.isText ? item.left.formula : item.left.column;
                    var rformula = item.right.isText ? item.right.formula : item.right.column;
                    var lTableColumns = GetColumnInFormula(lformula, leftTable).Select(m => new { isLeft = true, Column = m }).ToList();
                    lTableColumns.AddRange(GetColumnInFormula(rformula, rightTable).Select(m => new { isLeft = false, Column = m }).ToList());
                    // Max-length columns report Size equal to Int32.MaxValue. A column is rejected
                    // only when its type also matches one of the listed text or binary types. A
                    // varchar with size 50 passes, and so does a max-size int.
                    var oversizedColumns = lTableColumns.Where(m => Regex.IsMatch(m.Column.SqlType, "ntext|text|varchar|nvarchar|varbinary|xml|image", RegexOptions.IgnoreCase) && m.Column.Size == Int32.MaxValue).ToList();
                    if (oversizedColumns.Count > 0)
                        return Json(new
                        {
                            isSuccess = false,
                            message = string.Format("ستون‌های معرفی شده در ارتباط نمی‌توانند به عنوان ایندکس معرفی شوند. ستون‌هایی را به عنوان ارتباط معرفی کنید که حجم کمی داشته باشند. <br/>لیست ستون‌هایی که نوع آن‌ها اشکال دارد:{0}", "<ul><li>" + string.Join("</li><li>", oversizedColumns.Select(m => m.Column.Name + " :: <small><b>" + (m.isLeft ? leftSource.Name : rightSource.Name) + "</b></small>").ToList()) + "</li></ul>")
                        });
                }

                // Because && binds tighter than ||, a condition is listed when either side is free
                // text and lacks a [idN] reference such as [id23]. Column-mode sides are always
                // accepted.
                var badFormula = data.conditions.Where(m => !Regex.IsMatch(m.right.formula ?? "", @".*\[id\d+\].*") && m.right.isText || !Regex.IsMatch(m.left.formula ?? "", @".*\[id\d+\].*") && m.left.isText).ToList();
                if (badFormula.Count > 0)
                    return Json(new
                    {
                        isSuccess = false,
                        message = string.Format("شماره ID منبع داده باید در نام فیلد مورد نظر وارد شود." +
                             "<br/>" +
                             @"برای مثال: name باید به صورت [id23].[name]" +
                             "<br/> لیست فرمول‌هایی که باید تصحیح شوند: <br/> {0}", "<ul><li>" + string.Join("</li><li>", badFormula.Select(m => (Regex.IsMatch(m.right.formula ?? "", @".*\[id\d+\].*") || !m.right.isText) || (Regex.IsMatch(m.left.formula ?? "", @".*\[id\d+\].*") || !m.left.isText) ? ((Regex.IsMatch(m.right.formula ?? "", @".*\[id\d+\].*") || !m.right.isText) ? m.left.formula : m.right.formula) : m.left.formula + " و " + m.right.formula).ToList()) + "</li></ul>")
                    });

                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // A new meta row is first saved with empty Data so the database assigns
                        // its Id. That Id is copied into data before serializing, so the stored
                        // JSON carries its own id.
                        if (data.id == 0)
                        {
                            var m = new EDMs.tbl_DatasourceInterRelationMeta();
                            m.Name = data.name;
                            m.Data = "";
                            db.tbl_DatasourceInterRelationMeta.Add(m);
                            db.SaveChanges();
                            data.id = (int)m.Id;
                            m.Data = serializer.Serialize(data);
                            db.SaveChanges();
                            addToDb(data, routeInfo);
                        }
                        else
                        {
                            // When editing, the user must also be allowed to change every source
                            // in the relations being replaced, not only the two sources in the
                            // request.
                            db.tbl_DatasourceInterRelation.Where(k => k.DatasourceInterRelationMetaId == data.id).ToList().SelectMany(k => new[] { k.LeftDatasourceId, k.RightDatasourceId }).Distinct().ToList().ForEach(d =>
                                BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Functionalities.CanChangeDatasourceDefinition, d, EDMs.DatasourceTypes.Main, User.Identity.Name, routeInfo));
                            var m = db.tbl_DatasourceInterRelationMeta.Find(data.id);
                            m.Name = data.name;
                            m.Data = serializer.Serialize(data);
                            db.SaveChanges();
                            // The old relation rows are deleted before the new ones are added, so
                            // the meta row always ends up with exactly the submitted conditions.
                            deleterelation(data.id);
                            addToDb(data, routeInfo);
                        }
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // Any failure undoes the meta and relation writes and is rethrown; only
                        // entity validation errors are turned into a JSON reply below.
                        transaction.Rollback();
                        throw;
                    }

                }
                // Indexes and rules are refreshed only after commit, so they see the new
                // relations.
                BLL.Process.DataSource.SqlServerSchema.CreateIndex((int)rightSource.Id, null, null, null, routeInfo);
                BLL.Process.DataSource.SqlServerSchema.CreateIndex((int)leftSource.Id, null, null, null, routeInfo);
                BLL.Process.DatasourceColumnsInterRelation.GetInstance().CalculateRules();
                return Json(new
                {
                    isSuccess = true,
                    id = data.id
                });
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                // Collects every entity and property validation message into one string for the
                // client.
                string err = " ";
                foreach (var eve in e.EntityValidationErrors)
                {
                    err += string.Format(" \r\n Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                        eve.Entry.Entity.GetType().Name, eve.Entry.State);
                    foreach (var ve in eve.ValidationErrors)
                    {
                        err += string.Format("- Property: \"{0}\", Error: \"{1}\"",
                            ve.PropertyName, ve.ErrorMessage);
                    }
                }
                return Json(new { isSuccess = false, message = err, stack = e.StackTrace });
            }
        }
        /// <summary>
        /// Adds one relation row per condition, all sharing the meta id, both sources, cardinality
        /// and join type. Column-mode sides are written as [idN].[column]; for example left 23 with
        /// column name gives [id23].[name]. Only the first row is passed to the OLAP layer, after
        /// every row has been saved.
        /// </summary>
        void addToDb(model data, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            // When conditions are null, nothing is written; Save never reaches here with null.
            if (data.conditions != null)
            {
                var leftSource = db.tbl_DataSources.Find((long)data.left);
                var rightSource = db.tbl_DataSources.Find((long)data.right);
                EDMs.tbl_DatasourceInterRelation first = null;
                data.conditions.ForEach(m =>
                {
                    var r = new EDMs.tbl_DatasourceInterRelation();
                    r.DatasourceInterRelationMetaId = data.id;
                    r.LeftDatasourceId = (int)leftSource.Id;
                    r.RightDatasourceId = (int)rightSource.Id;
                    r.LeftColumnName = m.left.isText ? m.left.formula : string.Format("[id{0}].[{1}]", data.left, m.left.column);
                    r.RightColumnName = m.right.isText ? m.right.formula : string.Format("[id{0}].[{1}]", data.right, m.right.column);
                    r.Cardinality = data.cardinality;
                    db.tbl_DatasourceInterRelation.Add(r);
                    if (first == null)
                        first = r;
                    // A missing operator becomes equality.
                    r.Operand = m.op ?? "=";
                    // includeLeft and includeRight choose the join: both give FULL JOIN, left only
                    // gives LEFT, right only gives RIGHT, and neither gives INNER.
                    r.JoinType = data.includeLeft && data.includeRight ? "FULL JOIN"
                        : data.includeLeft && !data.includeRight ? "LEFT JOIN"
                        : !data.includeLeft && data.includeRight ? "RIGHT JOIN"
                        : "INNER JOIN";
                });
                db.SaveChanges();
                BLL.Process.OLAP.OlapHelper.AddRelationWithProcess(first);
            }
        }
        /// <summary>
        /// Removes every relation row of one meta id. Each row is first removed from the OLAP
        /// layer, and a failure there is ignored so the database rows are deleted anyway.
        /// </summary>
        void deleterelation(int id)
        {
            var deleted = db.tbl_DatasourceInterRelation.Where(m => m.DatasourceInterRelationMetaId == id).ToList();
            deleted.ForEach(r =>
            {
                try
                {
                    BLL.Process.OLAP.OlapHelper.DeleteRelationWithProcess(r);
                }
                catch (Exception)
                { }
            });

            db.tbl_DatasourceInterRelation.RemoveRange(deleted);
            // This save also flushes any other changes already pending on the shared context, such
            // as meta removals queued by Delete.
            db.SaveChanges();
        }

        /// <summary>
        /// Beyond the license check, this needs the functional right to define relations and change
        /// permission on every source each relation touches. Ids are handled one at a time: a
        /// failing id is recorded and skipped, and the rest go on. isSuccess is true only when no
        /// id failed; ids and deletedips list what was removed.
        /// </summary>
        public JsonResult Delete(List<int> Ids)
        {
            if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseDynamicRelation)
                throw new BLL.Process.UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.Functionalities.CanDefineDatasourceRelation, User.Identity.Name, routeInfo);

            var deleted = new List<int>();
            var deletedNames = new List<string>();
            var changedDatasource = new List<int>();
            var errors = new List<string>();

            if (Ids != null)
            {
                Ids.ForEach(m =>
                {
                    try
                    {
                        // Throws for the first forbidden source, which sends this id to the catch
                        // block before anything is deleted.
                        db.tbl_DatasourceInterRelation.Where(k => k.DatasourceInterRelationMetaId == m).ToList().SelectMany(k => new[] { k.LeftDatasourceId, k.RightDatasourceId }).Distinct().ToList().ForEach(d =>
                        BLL.Security.Permissions.HasPermissionForActionWithException(
                            BLL.Security.Functionalities.CanChangeDatasourceDefinition,
                            d,
                            EDMs.DatasourceTypes.Main,
                            User.Identity.Name,
                            routeInfo
                        ));

                        // Records both sides of each relation so their indexes can be rebuilt once
                        // the loop ends.
                        db.tbl_DatasourceInterRelation.Where(k => k.DatasourceInterRelationMetaId == m).ToList().ForEach(k =>
                        {
                            changedDatasource.Add(k.LeftDatasourceId);
                            changedDatasource.Add(k.RightDatasourceId);
                        });

                        deleterelation(m);
                        // The meta row is only marked for removal here; it is written by the next
                        // SaveChanges, either inside a later deleterelation call or after the
                        // loop.
                        var item = db.tbl_DatasourceInterRelationMeta.Find(m);
                        db.tbl_DatasourceInterRelationMeta.Remove(item);
                        deleted.Add(m);
                        deletedNames.Add(item.Name);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("id = {0}, {1}", m, ex.Message));
                    }
                });
                db.SaveChanges();
            }

            // Each source is re-indexed once, even if several deleted relations used it.
            changedDatasource.Distinct().ToList().ForEach(m =>
            {
                BLL.Process.DataSource.SqlServerSchema.CreateIndex(m, null, null, null, null);
            });
            BLL.Process.DatasourceColumnsInterRelation.GetInstance().CalculateRules();
            return this.Json(new { isSuccess = errors.Count == 0, ids = deleted, deletedips = deletedNames, errors = errors });
        }
        /// <summary>
        /// Request body bound by MVC and also stored as JSON in the meta Data column. left and
        /// right are data source ids; an id of 0 means create.
        /// </summary>
        public class model
        {
            public int id { get; set; }
            public string name { get; set; }
            public int left { get; set; }
            public int right { get; set; }
            public bool includeLeft { get; set; }
            public bool includeRight { get; set; }
            public int cardinality { get; set; }
            public List<Condition> conditions { get; set; }

            /// <summary>
            /// One join condition; op is the comparison operator and defaults to "=" when empty.
            /// </summary>
            public class Condition
            {
                public ConditionItem left { get; set; }
                public ConditionItem right { get; set; }
                public string op { get; set; }
            }
            /// <summary>
            /// isText chooses the formula, which must reference [idN], over the plain column name.
            /// </summary>
            public class ConditionItem
            {
                public bool isText { get; set; }
                public string formula { get; set; }
                public string column { get; set; }
            }
        }
    }
}
