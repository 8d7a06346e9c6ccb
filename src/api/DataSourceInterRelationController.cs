/*
 * Web API controller that lists, saves and deletes user-defined relations between pairs of data
 * sources. Each relation is stored as one meta row, whose Data column holds the whole request
 * serialized as JSON, plus one tbl_DatasourceInterRelation row per join condition. Get merges
 * folder packages and the visible relations into one typed list. Save checks both sources' schemas
 * and the condition formulas, then writes inside a transaction, and after that builds indexes and
 * recalculates rules. Every action first requires the license flag CanUseDynamicRelation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace Web.api
{
    public class DatasourceInterRelationController : ApiController
    {
        /// <summary>
        /// Returns packages (type 1) followed by relations (type 2) in one list, plus the ancestor
        /// path of packageId. A nonzero filter restricts the list to relations touching that
        /// datasource id and leaves the package list empty.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int? packageId = null, string q = null , int filter = 0)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // The relation table is read into memory. With filter 0 every id is kept;
                // otherwise only ids equal to filter are kept, so ids [3,5,5] with filter 5 become
                // [5,5].
                var leftIds = db.tbl_DatasourceInterRelation.Select(m => m.LeftDatasourceId).ToList();
                leftIds = leftIds.Where(m => filter == 0 ? true : m == filter).ToList();
                var datasourceIds = db.tbl_DatasourceInterRelation.Select(m => m.RightDatasourceId).ToList();
                datasourceIds = datasourceIds.Where(m => filter == 0 ? true : m == filter).ToList();
                // The combined list can hold duplicates; Distinct is applied when it is passed to
                // the permission check.
                datasourceIds.AddRange(leftIds);
                if (!ClientLicenseManager.GetInstance().License.CanUseDynamicRelation)
                    throw new UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

                var packages = new List<tbl_Packages>();
                if (filter == 0)
                {
                    // With no search text, only one level of the tree is listed: top-level
                    // packages (Parent null or 0) when packageId is null, otherwise the children
                    // of packageId. With search text, the name is matched case-insensitively at
                    // any level and packageId is ignored.
                    if (string.IsNullOrEmpty(q))
                        packages = db.tbl_Packages.Where(m => m.Scope == (int)ScopeList.USER_DEFINED_RELATION && m.Trash == false && (packageId == null ? m.Parent == null || m.Parent == 0 : m.Parent == packageId)).ToList();
                    else
                        packages = db.tbl_Packages.Where(m => m.Scope == (int)ScopeList.USER_DEFINED_RELATION && m.Trash == false && m.Name.ToLower().Contains(q.ToLower())).ToList();
                }
                // The returned ids are used as the set of datasources the user may view.
                var permittedIds = Permissions.HasPermissionForAction(
                    (int)PermissionItems.Content_DataSource,
                    datasourceIds.Distinct().ToList(),
                     (int)PermissionValueItems.View,
                    User.Identity.Name);

                // A relation is visible when either of its two sources is permitted; one side is
                // enough.
                var permittedMetaIds = db.tbl_DatasourceInterRelation.Where(m => permittedIds.Contains(m.LeftDatasourceId) || permittedIds.Contains(m.RightDatasourceId)).Select(m => m.DatasourceInterRelationMetaId).ToList();
                // A nonzero filter ignores packages. Otherwise packageId > 0 keeps relations in
                // that package, and a null or zero packageId keeps unfiled relations (PackageId 0
                // or null), because a lifted null > 0 is false. The newest ids come first.
                var rule = db.tbl_DatasourceInterRelationMeta
                    .Where(m => permittedMetaIds.Contains((int)m.Id) &&  (filter!=0 ? true: packageId > 0 ? m.PackageId == packageId : m.PackageId == 0 || m.PackageId == null))
                    .Select(m => new { id = m.Id, data = m.Data, isPackage = 2, name="" })
                    .OrderByDescending(m => m.id).ToList()
                    .Select(m => new { id = m.id, data = m.data, type = m.isPackage, name = "" })
                    .ToList();

                // Both projections have the same property names and types in the same order, so
                // they share one anonymous type and AddRange accepts rule.
                var result = packages.Select(m => new { id = m.Id, data = "", type = 1, name= m.Name }).ToList();
                result.AddRange(rule);

                // With no packageId the path is empty, which means the root.
                var ParentPath = !packageId.HasValue ? new List<tbl_Packages>() : Packages.getParentsPath(packageId);
                return Ok(new { packages = result, ParentPath = ParentPath });
            }

        }

        /// <summary>
        /// Column descriptor built from a schema row: name, SQL type name and size.
        /// </summary>
        public class TableColumn
        {
            public string Name { get; set; }
            public string SqlType { get; set; }
            public int Size { get; set; }
        }

        /// <summary>
        /// Request body for Save. The same object is serialized into the meta row's Data. left and
        /// right are datasource ids, and includeLeft/includeRight select the join type in addToDb.
        /// </summary>
        public class model
        {
            /// <summary>
            /// One comparison between a left and a right side. A null op is stored as "=".
            /// </summary>
            public class Condition
            {
                public ConditionItem left { get; set; }
                public ConditionItem right { get; set; }
                public string op { get; set; }
            }

            /// <summary>
            /// When isText is set, formula holds a free SQL expression; otherwise column holds a
            /// bare column name.
            /// </summary>
            public class ConditionItem
            {
                public bool isText { get; set; }
                public string formula { get; set; }
                public string column { get; set; }
            }

            public int id { get; set; }
            public string name { get; set; }
            public int left { get; set; }
            public int right { get; set; }
            public bool includeLeft { get; set; }
            public bool includeRight { get; set; }
            public int cardinality { get; set; }
            public int direction { get; set; }
            public int? packageId { get; set; }
            public bool isActive { get; set; }
            public List<Condition> conditions { get; set; }
        }

        /// <summary>
        /// Returns the schema columns that a formula mentions. Quoted literals are removed first:
        /// escaped '' pairs go, then every '...' span, so "[id4].[name] + 'x'" is scanned as
        /// "[id4].[name] + ". Each ColumnName is then used as a regex pattern and matched anywhere
        /// in the text. This is a substring match, so a name that occurs inside another identifier
        /// also counts. ColumnSize must parse as an int.
        /// </summary>
        public static List<TableColumn> GetColumnInFormula(string formula, DataTable schema)
        {
            var sqlFormula = Regex.Replace(formula.Replace("''", ""), "'[^']*'", "");
            return schema.AsEnumerable().Where(n => Regex.IsMatch(sqlFormula, n["ColumnName"].ToString())).Select(n =>
            { return new TableColumn { Name = n["ColumnName"].ToString(), SqlType = n["DataTypeName"].ToString(), Size = int.Parse(n["ColumnSize"].ToString()) };  }).ToList();
        }

        /// <summary>
        /// Validation failures return Ok with Status false and a message, not an error status. The
        /// order is: condition count, license, Edit permission on both sources, column type check,
        /// [idN] check, the transactional write, then index creation and rule recalculation.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Save(model data)
        {
            try
            {

                // routeInfo is passed to every permission check and to index creation for logging.
                LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);

                if (data.conditions == null || data.conditions.Count == 0)
                {
                    return Ok(new { Status = false, Message = string.Format("حداقل یک شرط باید تعریف شده باشد") });
                }

                if (!ClientLicenseManager.GetInstance().License.CanUseDynamicRelation)
                    throw new UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

                Permissions.HasPermissionForActionWithException(
                    (int)PermissionItems.Content_DataSource,
                    data.left,
                     (int)PermissionValueItems.Edit,
                    User.Identity.Name,
                    routeInfo);

                Permissions.HasPermissionForActionWithException(
                    (int)PermissionItems.Content_DataSource,
                    data.right,
                     (int)PermissionValueItems.Edit,
                    User.Identity.Name,
                    routeInfo);

                using (var db = new DashboardAppDataEntities())
                {
                    var left = db.tbl_DataSources.Find(data.left);
                    var right = db.tbl_DataSources.Find(data.right);

                    // Schema holds DataSet XML whose "SchemaTable" lists the columns with
                    // ColumnName, DataTypeName and ColumnSize.
                    var leftSchema = new System.Data.DataSet();
                    leftSchema.ReadXml(new StringReader(left.Schema));
                    var leftColumnList = leftSchema.Tables["SchemaTable"];

                    var rightSchema = new System.Data.DataSet();
                    rightSchema.ReadXml(new StringReader(right.Schema));
                    var rightColumnList = rightSchema.Tables["SchemaTable"];



                    foreach (var item in data.conditions)
                    {
                        // A text side is scanned as a formula. A column side is scanned as its
                        // bare column name, which matches at least that column.
                        var left_formula = item.left.isText ? item.left.formula : item.left.column;
                        var right_formula = item.right.isText ? item.right.formula : item.right.column;

                        var formulaColumns = GetColumnInFormula(left_formula, leftColumnList).Select(m => new { isLeft = true, Column = m }).ToList();
                        formulaColumns.AddRange(GetColumnInFormula(right_formula, rightColumnList).Select(m => new { isLeft = false, Column = m }).ToList());

                        // Large-object columns are rejected because CreateIndex runs on both
                        // sources after the save. A column counts when its type matches the
                        // pattern case-insensitively ("text" also covers "ntext") and its size
                        // equals int.MaxValue. The first condition with such a column ends the
                        // request.
                        var filtered = formulaColumns.Where(m => Regex.IsMatch(m.Column.SqlType, "ntext|text|varchar|nvarchar|varbinary|xml|image", RegexOptions.IgnoreCase) && m.Column.Size == int.MaxValue).ToList();
                        if (filtered.Count > 0)
                        {
                            return Ok(new
                            {
                                Status = false,
                                Message = string.Format(
                                "ستون‌های معرفی شده در ارتباط نمی‌توانند به عنوان ایندکس معرفی شوند. ستون‌هایی را به عنوان ارتباط معرفی کنید که حجم کمی داشته باشند. <br/>" +
                                "لیست ستون‌هایی که نوع آن‌ها اشکال دارد:" +
                                "{0}",
                                   "<ul><li>" + string.Join("</li><li>", filtered.Select(m => m.Column.Name + " :: <small><b>" + (m.isLeft ? left.Name : right.Name) + "</b></small>").ToList()) + "</li></ul>")
                            });
                        }
                    }

                    // A text side must name its source as [idN], so "[id23].[name]" passes and
                    // "name" fails. Column sides are exempt because addToDb adds the prefix
                    // itself.
                    var badFormula = data.conditions
                        .Where(m =>
                        (!Regex.IsMatch(m.right.formula ?? "", ".*\\[id\\d+\\].*") && m.right.isText) || (!Regex.IsMatch(m.left.formula ?? "", ".*\\[id\\d+\\].*") && m.left.isText)
                    ).Select(m =>
                    {
                        // When both sides fail, both formulas go into a single list entry.
                        if (!Regex.IsMatch(m.right.formula ?? "", ".*\\[id\\d+\\].*") && m.right.isText && !Regex.IsMatch(m.left.formula ?? "", ".*\\[id\\d+\\].*") && m.left.isText)
                        {
                            return m.left.formula + " و " + m.right.formula;
                        }

                        // The right side passed, so the left formula is the one reported.
                        if (Regex.IsMatch(m.right.formula ?? "", ".*\\[id\\d+\\].*") || !m.right.isText)
                        {
                            return m.left.formula;
                        }

                        return m.right.formula;
                    }).ToList();

                    if (badFormula.Count > 0)
                    {

                        return Ok(new
                        {
                            Status = false,
                            Message = string.Format(
                                "شماره ID منبع داده باید در نام فیلد مورد نظر وارد شود.<br/>" +
                                "برای مثال: name باید به صورت [id23].[name]<br/>" +
                                " لیست فرمول‌هایی که باید تصحیح شوند: <br/> {0}",
                                "<ul><li>" + string.Join("</li><li>", badFormula) + "</li></ul>")
                        });
                    }


                    // The transaction covers the meta row, the relation rows and the removal of
                    // the old rows. Any exception rolls it all back and is rethrown as
                    // UserErrorException, with its message passed through replaceErrorDatasource.
                    var tran = db.Database.BeginTransaction();
                    try
                    {
                        // An id of 0 means a new relation.
                        if (data.id == 0)
                        {
                            var p = new tbl_DatasourceInterRelationMeta();
                            p.Name = data.name;
                            p.Data = "";
                            p.PackageId = data.packageId;
                            db.tbl_DatasourceInterRelationMeta.Add(p);
                            // The first SaveChanges gets the generated Id. data.id is then set so
                            // that the serialized JSON and the child rows carry it, which is why
                            // Data starts empty and is saved a second time.
                            db.SaveChanges();
                            data.id = (int)p.Id;

                            p.Data = JsonConvert.SerializeObject(data);
                            db.SaveChanges();
                            addToDb(data, routeInfo, db);
                        }
                        else
                        {
                            // Before an edit, the user also needs Edit on every source the
                            // existing rows reference, not only on the new left and right.
                            db.tbl_DatasourceInterRelation.Where(m => m.DatasourceInterRelationMetaId == data.id).ToList().SelectMany(m => new[] { m.LeftDatasourceId, m.RightDatasourceId }).Distinct().ToList().ForEach(d =>
                                Permissions.HasPermissionForActionWithException((int)PermissionItems.Content_DataSource, d, (int)PermissionValueItems.Edit, User.Identity.Name, routeInfo));
                            // Only Name and Data are updated here; PackageId keeps its stored
                            // value.
                            var p = db.tbl_DatasourceInterRelationMeta.FirstOrDefault(m => m.Id == data.id);
                            p.Name = data.name;
                            p.Data = JsonConvert.SerializeObject(data);
                            db.SaveChanges();
                            // The old relation rows are removed and rebuilt from the request
                            // rather than updated in place.
                            BLL.Process.DataSources.deleterelation_impl(data.id, db);
                            addToDb(data, routeInfo, db);
                        }

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw new UserErrorException(BLL.Process.OLAP.OlapHelper.replaceErrorDatasource(ex.Message));
                    }

                    // These calls run after the commit, so a failure here leaves the saved
                    // relation in place. CalculateRules then refreshes the shared rule set.
                    BLL.Process.DataSource.SqlServerSchema.CreateIndex((int)right.Id, null, null, null, routeInfo);
                    BLL.Process.DataSource.SqlServerSchema.CreateIndex((int)left.Id, null, null, null, routeInfo);
                    DatasourceColumnsInterRelation.GetInstance().CalculateRules();
                    return Ok(new { Status = true, Id = data.id });
                }
            }
            catch (DbEntityValidationException dbEx)
            {
                // Every entity and property validation error is gathered into one message, which
                // is returned with the stack trace and Status false.
                var msg = " ";

                foreach (var validationErrors in dbEx.EntityValidationErrors)
                {
                    msg += string.Format(" \r\n Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                        validationErrors.Entry.Entity.GetType().Name,
                        validationErrors.Entry.State);

                    foreach (var validationError in validationErrors.ValidationErrors)
                    {
                        msg += string.Format("- Property: \"{0}\", Error: \"{1}\"",
                            validationError.PropertyName,
                            validationError.ErrorMessage);

                    }
                }

                return Ok(new { Status = false, Message = msg, StackTrace = dbEx.StackTrace });
            }
        }

        /// <summary>
        /// Adds one relation row per condition, all sharing the meta id, the two sources,
        /// cardinality, direction, active flag and join type. It does nothing when conditions is
        /// null.
        /// </summary>
        void addToDb(model data, LogManager.RouteInfo routeInfo, DashboardAppDataEntities db)
        {

            if (data.conditions != null)
            {

                
                var left = db.tbl_DataSources.Find(data.left);
                var right = db.tbl_DataSources.Find(data.right);

                tbl_DatasourceInterRelation first = null;
                (data.conditions).ForEach(m => {
                    var i = new tbl_DatasourceInterRelation();
                    i.DatasourceInterRelationMetaId = data.id;
                    i.LeftDatasourceId = (int)left.Id;
                    i.RightDatasourceId = (int)right.Id;
                    // A column side becomes a qualified name, so left source 23 with column name
                    // gives "[id23].[name]". Text sides are kept as written.
                    i.LeftColumnName = m.left.isText ? m.left.formula : "[id" + data.left + "].[" + m.left.column + "]";
                    i.RightColumnName = m.right.isText ? m.right.formula : "[id" + data.right + "].[" + m.right.column + "]";
                    // Each side is rewritten using only its own datasource id.
                    i.LeftColumnName = CalculateColumnHelper.replaceSqlFormula(i.LeftColumnName, db, new List<int>() { i.LeftDatasourceId });
                    i.RightColumnName = CalculateColumnHelper.replaceSqlFormula(i.RightColumnName, db, new List<int>() { i.RightDatasourceId });
                    i.Cardinality = data.cardinality;
                    i.Direction = data.direction;
                    i.IsActive = data.isActive;

                    db.tbl_DatasourceInterRelation.Add(i);
                    // The first row is kept so that it can be handed to the OLAP step after
                    // saving.
                    if (first == null)
                        first = i;
                    i.Operand = m.op ?? "=";
                    // Both sides included gives FULL JOIN, left only gives LEFT JOIN, right only
                    // gives RIGHT JOIN, and neither gives INNER JOIN.
                    i.JoinType = data.includeLeft && data.includeRight ? "FULL JOIN" :
                        data.includeLeft && !data.includeRight ? "LEFT JOIN" :
                        !data.includeLeft && data.includeRight ? "RIGHT JOIN" : "INNER JOIN";


                });
                // Saving before the OLAP call means first has its stored values when
                // AddRelationWithProcess receives it.
                db.SaveChanges();

                // The OLAP relation is created only when both sources are multidimensional.
                if (left.ModelType == (int)BLL.Process.OLAP.ConnectionStringHelper.SourceType.MultiDimensional && right.ModelType == (int)BLL.Process.OLAP.ConnectionStringHelper.SourceType.MultiDimensional)
                    OlapHelper.AddRelationWithProcess(first);
            }

        }


        /// <summary>
        /// Deletes relations by meta id after three checks: the license, the functional permission
        /// on relations, and Edit on every source those relations reference.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Delete(List<int> Ids)
        {
            if (!ClientLicenseManager.GetInstance().License.CanUseDynamicRelation)
                throw new UserErrorException("برای دسترسی به این قابلیت باید از «ماژول ارتباط بین منابع داده به صورت پویا» استفاده کنید.");

            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);

            Permissions.HasFunctionalPermissionWithException((int)PermissionItems.Content_DataSourceRelation, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // The whole table is loaded before filtering. With Ids null, ?. yields null, ==
                // true is false, and no source checks run.
                db.tbl_DatasourceInterRelation.ToList().Where(m => Ids?.Contains(m.DatasourceInterRelationMetaId) == true).SelectMany(m => new[] { m.LeftDatasourceId, m.RightDatasourceId }).Distinct().ToList().ForEach(d =>
                    Permissions.HasPermissionForActionWithException((int)PermissionItems.Content_DataSource, d, (int)PermissionValueItems.Edit, User.Identity.Name, routeInfo));
                var result = BLL.Process.DataSources.DeleteRelation(Ids, db, routeInfo);

                // status is true only when DeleteRelation reported no errors. Names of relations
                // that were not deleted are returned from result.errors.
                return Ok(new { status = result.errors.Count == 0, deleted = result.deleted, deletedNames = result.deletedNames, notDeletedNames = result.errors });
            }
        }
    }
}
