/*
 * Lists, creates or updates, and deletes rows of tbl_GlobalVariables, and sets their default
 * values, returning JSON from one Entity Framework context held by the controller instance. Every
 * action first resolves route info and demands the Users_ChangeData functional permission, which
 * throws when missing, before touching the database. Default values arrive as lists of strings and
 * are always stored as JavaScriptSerializer JSON text. For example, a list of "a" and "b" is
 * stored as ["a","b"], and a null list is stored as null. Invalid input is reported through
 * UserErrorException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BLL.Security;
using BLL.Process;
using EDMs;
using System.Data.Entity.Validation;
using System.Web.Script.Serialization;
using System.Linq.Expressions;

namespace Web.Areas.Moderation.Controllers
{
    public class GlobalVariableController : Controller
    {
        /// <summary>
        /// Every action in a request shares this context, so each SaveChanges commits only what
        /// that action staged.
        /// </summary>
        public DashboardAppDataEntities db = new DashboardAppDataEntities();


        //permission: 17
        public ActionResult GetList()
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // This check throws when the caller lacks the permission, so nothing below runs
            // unauthorised.
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);



            // The projection to an anonymous type limits the query and the JSON to these five
            // columns, and DefaultValue goes out as the stored JSON text without being parsed.
            var all = db.tbl_GlobalVariables.Select(m => new
            {
                Id = m.Id,
                Name = m.Name,
                Scope = m.Scope,
                DefaultValue = m.DefaultValue,
                Value = m.Value
            }).ToList();
            // AllowGet is required because MVC otherwise rejects JSON responses to GET requests.
            return Json(all, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// These are plain int constants rather than enums, which matches the int Scope column and
        /// the int VariableType parameter.
        /// </summary>
        public class ScopeType
        {
            public const int All_Page = 0;
            public const int Current_Page = 1;
        }
        public class VariableType
        {
            public const int MultiChoice = 0;
            public const int NumericRange = 1;
            public const int DateRange = 2;
        }

        //permission: 17
        [HttpPost]
        public ActionResult Add(string Name, int Scope, List<string> DefaultValue = null, int? Id = null)
        {
            // Add also performs updates: a null Id inserts a new row, and any other Id edits the
            // row with that key.
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            if (string.IsNullOrEmpty(Name))
                throw new UserErrorException("نام متغیر نمی‌تواند خالی باشد");
            if (Id == null)
            {
                // Duplicate names are rejected only on insert, so the update path can rename a
                // variable to a name that already exists.
                if (db.tbl_GlobalVariables.Where(m => m.Name.Equals(Name)).Count() != 0)
                {
                    throw new UserErrorException("متغیری با این نام قبلا ثبت شده است");
                }

                tbl_GlobalVariables newVariable = new tbl_GlobalVariables();
                newVariable.Name = Name;
                newVariable.Scope = Scope;
                newVariable.DefaultValue = new JavaScriptSerializer().Serialize(DefaultValue);
                db.tbl_GlobalVariables.Add(newVariable);

                try
                {
                    db.SaveChanges();
                }
                catch (DbEntityValidationException e)
                {
                    var er = e.EntityValidationErrors;
                    throw;
                }
                // After SaveChanges the entity's Id holds the database-generated key, and the name
                // is returned under Tag.
                return Json(new { Tag = newVariable.Name, Id = newVariable.Id, Value = newVariable.DefaultValue });
            }
            // The update path returns Name and Scope keys instead of Tag, so clients receive two
            // different response shapes from this action.
            tbl_GlobalVariables variable = db.tbl_GlobalVariables.Find(Id);
            variable.Name = Name;
            variable.Scope = Scope;
            variable.DefaultValue = new JavaScriptSerializer().Serialize(DefaultValue);
            db.SaveChanges();
            return Json(new
            {
                Name = variable.Name,
                Id = variable.Id,
                Value = variable.DefaultValue,
                Scope = variable.Scope
            }
             );

        }

        //permission: 17
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(int Id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            tbl_GlobalVariables variable = db.tbl_GlobalVariables.Find(Id);
            if (variable != null)
            {
                db.tbl_GlobalVariables.Remove(variable);
                db.SaveChanges();
                return Json(new { Result = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // An unknown Id becomes a user error rather than a false Result.
                throw new UserErrorException("شناسه متغیر معتبر نیست");
            }
        }

        //permission: 17
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteAll(List<int> ids)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            List<int> removedIds = new List<int>();
            // Ids with no matching row are skipped silently: for ids [3,7] where only 3 exists,
            // row 3 is removed and [3] is returned.
            foreach (int item in ids)
            {

                tbl_GlobalVariables variable = db.tbl_GlobalVariables.Find(item);
                if (variable != null)
                {
                    db.tbl_GlobalVariables.Remove(variable);
                    removedIds.Add(item);

                }
            }
            // A single SaveChanges commits all the removals together, so if it fails, none of them
            // are applied.
            db.SaveChanges();
            return Json(removedIds, JsonRequestBehavior.AllowGet);
        }

        //permission: 17
        [HttpPost]
        public ActionResult SetDefalutValue(int Id, List<string> DefaultValue, int VariableType = 0)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            // An Id of -1 reports success without touching the database.
            if (Id == -1)
                return Json(new { Result = true });
            try
            {
                tbl_GlobalVariables variable = db.tbl_GlobalVariables.Find(Id);
                variable.DefaultValue = new JavaScriptSerializer().Serialize(DefaultValue);
                // ValuesType takes the VariableType argument, which defaults to 0 (MultiChoice).
                variable.ValuesType = VariableType;
                db.SaveChanges();
                return Json(new { Result = true });
            }
            catch (Exception e)
            {
                // Any failure, including a missing row, comes back as Result false with the
                // exception message instead of an error status.
                return Json(new { Result = false, Message = e.Message });
            }

        }
    }
}
