/*
 * Manages global variables. Admin actions list, create, edit, delete and set defaults on rows in
 * tbl_GlobalVariables. SetValueForUser lets the calling user store personal values for a variable
 * inside their own user record. The admin actions first require the Users_ChangeData functional
 * permission, while SetValueForUser only requires that the current identity match a user row.
 * Every action works through the shared db context field. Default values are stored as JSON text
 * via JavaScriptSerializer. Per-user values live as UsersProperty entries in the encoded Detail
 * string of security_Users, keyed by the variable id as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using BLL.Process;
using BLL.Security;
using EDMs;
using BLL.Log;
using System.Data.Entity;
using System.Web.Script.Serialization;

namespace Web.api
{
    public class GlobalVariableController : ApiController
    {
        /// <summary>
        /// Shared by every action, so all lookups and the SaveChanges call in an action go through
        /// one change tracker.
        /// </summary>
        public DashboardAppDataEntities db = new DashboardAppDataEntities();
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
        /// <summary>
        /// Input for Add: a null Id creates a new variable, otherwise the row with that Id is
        /// edited.
        /// </summary>
        public class AddModel
        {
            public string Name { get; set; }
            public int Scope { get; set; }
            public List<string> DefaultValue { get; set; }
            public int? Id { get; set; }
        }
        /// <summary>
        /// Input for SetValueForUser: Id names the variable, Values holds the user's choice, and
        /// VariableType is recorded with a new entry.
        /// </summary>
        public class SetValueModel
        {
            public int Id { get; set; }
            public List<string> Values { get; set; }
            public int VariableType { get; set; }
            public string dimensionName { get; set; }
            public int? datasourceId { get; set; }
            public int chartId { get; set; } = -1;
        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult SetValueForUser(SetValueModel data)
        {
            try
            {
                // Both sides are lower-cased, so the username match ignores case; no match becomes
                // a failure reply through the outer catch.
                var fromUser = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                if (fromUser == null)
                    throw new Exception("نام کاربری شما اشتباه است");
                // The Detail string is decoded into UsersDetail, edited in memory and encoded back
                // before saving; a null GlobalVariables list starts empty.
                var userDetail = Users.UsersDetail.Decode(fromUser.Detail);
                if (userDetail.GlobalVariables == null)
                    userDetail.GlobalVariables = new List<UsersProperty>();
                // Keys are written as data.Id.ToString(), so parsing them back finds this
                // variable's entry: for Id 7 the key is "7".
                var dataGlobalVariable = userDetail.GlobalVariables.Where(m => int.Parse(m.Key) == data.Id).FirstOrDefault();

                //*******بررسی عدم وجود متغیر در لیست متغیرها
                if (db.tbl_GlobalVariables.Find(data.Id) == null)
                {
                    // When the variable row no longer exists, the stale user entry is removed and
                    // saved before the exception is thrown, so the cleanup persists although the
                    // reply reports failure.
                    if (dataGlobalVariable != null)
                    {
                        userDetail.GlobalVariables.Remove(dataGlobalVariable);
                    }
                    fromUser.Detail = Users.UsersDetail.Encode(userDetail);
                    db.SaveChanges();
                    throw new Exception("خطا: متغیر استفاده شده در نمودار پاک شده است");

                }

                // An existing entry gets new Values but keeps its recorded ValuesType; only a new
                // entry stores data.VariableType.
                if (dataGlobalVariable != null)
                {
                    dataGlobalVariable.Value = data.Values;
                }
                else
                {
                    userDetail.GlobalVariables.Add(new UsersProperty()
                    {
                        Key = data.Id.ToString(),
                        Value = data.Values,
                        ValuesType = data.VariableType,
                    });
                }
                fromUser.Detail = Users.UsersDetail.Encode(userDetail);
                try
                {
                    db.SaveChanges();

                }
                catch (System.Data.Entity.Validation.DbEntityValidationException Dbex)
                {
                    // The validation exception is rethrown and reaches the outer catch, which
                    // answers success false.
                    var validationErrors = Dbex.EntityValidationErrors;
                    throw Dbex;
                }
                return Ok(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                // Every failure, including a missing user or a deleted variable, is answered with
                // HTTP 200, success false and the exception message, so callers must check
                // success.
                return Ok(new
                {
                    success = false,
                    message = ex.Message
                });
            }


        }

        [HttpGet]
        public IHttpActionResult GetList()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            // Returns every variable with DefaultValue and Value as stored text, with no filtering
            // by scope.
            var data = this.db.tbl_GlobalVariables.Select(m =>
                new
                {
                    Id = m.Id, Name = m.Name, Scope = m.Scope, DefaultValue = m.DefaultValue, Value = m.Value
                }
            ).ToList();

            return Ok(data);
        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Add(AddModel model)
        {

            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);
            if (String.IsNullOrEmpty(model.Name))
                throw new UserErrorException("نام متغیر نمی‌تواند خالی باشد");
            if (model.Id == null)
            {
                // Name uniqueness is checked only on creation: any exact-match row rejects the
                // request.
                var count = this.db.tbl_GlobalVariables.Where(m => m.Name.Equals(model.Name)).Count();
                if (count != 0)
                    throw new UserErrorException("متغیری با این نام قبلا ثبت شده است");
                var data = new tbl_GlobalVariables();
                data.Name = model.Name;
                data.Scope = model.Scope;
                // The list is stored as a JSON array string: values a and b become ["a","b"], and
                // a null list becomes null.
                data.DefaultValue = (new JavaScriptSerializer()).Serialize(model.DefaultValue);
                db.tbl_GlobalVariables.Add(data);
                try
                {
                    db.SaveChanges();

                }
                catch (System.Data.Entity.Validation.DbEntityValidationException Dbex)
                {
                    // Validation failures on add are passed on, so no unsaved row (Id 0) is
                    // answered as added.
                    var validationErrors = Dbex.EntityValidationErrors;
                    throw;
                }
                return Ok(new
                {
                    Name = data.Name,
                    Id = data.Id,
                    DefaultValue = data.DefaultValue
                });

            }
            // The edit path rewrites Name, Scope and DefaultValue and also returns Scope, which
            // the create reply omits.
            var editdata = this.db.tbl_GlobalVariables.Find(model.Id);
            editdata.Name = model.Name;
            editdata.Scope = model.Scope;
            editdata.DefaultValue = (new JavaScriptSerializer()).Serialize(model.DefaultValue);
            db.SaveChanges();
            return Ok(new
            {
                Name = editdata.Name,
                Id = editdata.Id,
                DefaultValue = editdata.DefaultValue,
                Scope = editdata.Scope
            });

        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Delete(int Id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);
            // An unknown Id throws a UserErrorException rather than answering success false as
            // SetDefalutValue does.
            var globalVariable = db.tbl_GlobalVariables.Find(Id);
            if (globalVariable != null)
            {
                db.tbl_GlobalVariables.Remove(globalVariable);
                db.SaveChanges();
                return Ok(new
                {
                    success = true
                });
            }
            else
            {
                throw new UserErrorException("شناسه متغیر معتبر نیست");
            }
        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult DeleteAll(List<int> ids)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);
            var removedIds = new List<int>();
            // Unknown ids are skipped, and all removals are committed by one SaveChanges after the
            // loop; the reply lists the ids actually removed, so ids 3 and 9 with only 3 present
            // return [3].
            foreach (var Id in ids)
            {
                var globalVariable = db.tbl_GlobalVariables.Find(Id);
                if (globalVariable != null)
                {
                    db.tbl_GlobalVariables.Remove(globalVariable);
                    removedIds.Add(Id);
                }

            }
            db.SaveChanges();
            return Ok(removedIds);

        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult SetDefalutValue(int Id, List<string> DefaultValue, int VariableType = 0)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);
            // Id -1 is answered as success without touching the database.
            if (Id == -1)
            {
                return Ok(new
                {
                    success = true
                });
            }
            try
            {
                // An unknown Id leaves variable null, and the resulting exception is reported as
                // success false with its message.
                var variable = db.tbl_GlobalVariables.Find(Id);
                // The default is serialized as in Add, and ValuesType takes VariableType, which is
                // 0 when not supplied.
                variable.DefaultValue = (new JavaScriptSerializer()).Serialize(DefaultValue);
                variable.ValuesType = VariableType;
                db.SaveChanges();
                return Ok(new
                {
                    success = true
                });

            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    success = false,
                    message = ex.Message
                });
            }


        }


    }
}
