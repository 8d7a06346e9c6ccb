/*
 * Serves the audit log feature over Web API: it reads and saves the log settings, which are stored
 * as JSON in the shared settings row. It also pages through stored log records with filters,
 * multi-column sorting and signature checks. Every action first runs CheckPermission, which checks
 * the license's Log flag and the caller's functional permissions and records denials through
 * LogManager. Save writes the settings and then asks LogManager to refresh them. GetRecords builds
 * one LINQ to Entities query that is filtered, ordered, paged and then counted.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Security;
using Configuration;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WebGrease.Css.Ast;
using WebGrease.Css.Extensions;

namespace Web.api
{
    public class LogsController : ApiController
    {
        /// <summary>
        /// Throws, ending the calling action, unless the license includes the log module and the
        /// user holds Logs or Users_ChangeData. With edit set, Users_ChangeData alone is required,
        /// so a user with only Logs can use Get and GetRecords but not Save. The license check
        /// comes first and throws without logging. Both access denials record a
        /// Logs/View/AccessDenied entry against c before throwing, so a denied save is also logged
        /// under View.
        /// </summary>
        private async Task CheckPermission(ApiController c, bool edit = false)
        {
            bool isOk = ClientLicenseManager.GetInstance(false).License.Log;
            bool isAdmin = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, null);
            bool hasAccess = isAdmin || Permissions.HasFunctionalPermission((int)FunctionalPermission.Logs, User.Identity.Name, null);

            if (!isOk)
            {
                // The message says the log module has to be purchased.
                throw new Exception("برای استفاده از امکان لاگ باید ماژول مربوطه را خریداری کنید");
            }

            if (!hasAccess)
            {
                await LogManager.Instance.Log(c, "Logs", "View", "AccessDenied");

                throw new Exception("شما مجوز مربوط به لاگ را ندارید. با مدیر سیستم تماس بگیرید.");
            }

            if (edit && !isAdmin)
            {
                await LogManager.Instance.Log(c, "Logs", "View", "AccessDenied");

                throw new Exception("شما مجوز مربوط به لاگ را ندارید. با مدیر سیستم تماس بگیرید.");
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get()
        {
            await CheckPermission(this);

            // The Log column holds the JSON written by Save, and Log.Model.Decode turns it back
            // into the model returned to the client.
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                return Ok(Log.Model.Decode(BLL.Process.Settings.GetSettings(db).Log));
            }
        }


        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<IHttpActionResult> Save(Log.Model model)
        {
            // Only Users_ChangeData holders get past this call. It sits outside the try, so a
            // denial is logged as AccessDenied only, not also as Failed.
            await CheckPermission(this, true);

            try
            {
                // management is always stored as true, whatever the client sent.
                if (!model.management)
                {
                    model.management = true;
                }


                // 9999 is rejected and 10000 is accepted. The exception is caught below, logged as
                // Failed and rethrown.
                if (model.maxRecordNumber < 10000)
                {
                    throw new Exception("حد آستانه تعداد رکوردهای ممیزی حداقل باید ۱۰۰۰۰ رکورد باشد"); ;
                }

                using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
                {
                    tbl_Settings settings = BLL.Process.Settings.GetSettings(db);
                    // The whole model replaces the previous JSON, forced management flag included;
                    // nothing is merged with the old value.
                    settings.Log = JsonConvert.SerializeObject(model);
                    db.SaveChanges();

                    // Written only after SaveChanges succeeds, and the new JSON is passed along
                    // with the entry.
                    await LogManager.Instance.Log(this, "Logs", "Edit", "Ok", null, settings.Log);
                }
            }
            catch (Exception)
            {
                // Any failure, including the threshold check, is recorded as Logs/View/Failed and
                // rethrown unchanged.
                await LogManager.Instance.Log(this, "Logs", "View", "Failed");
                throw;
            }

            // Reached only after a successful save, because every failure rethrows above.
            LogManager.Instance.refreshSettings();

            return Ok(model);
        }

        /// <summary>
        /// Request body for GetRecords. page is zero-based and is multiplied by rowCount (default
        /// 20) to find the first row. Each non-empty string adds one AND-combined filter, and
        /// sortKeys lists the sort columns.
        /// </summary>
        public class Model
        {
            public int page { get; set; }
            public int rowCount { get; set; } = 20;
            public string ip { get; set; }
            public string username { get; set; }
            public string useragent { get; set; }
            public string type { get; set; }
            public string operation { get; set; }
            public string result { get; set; }
            /// <summary>
            /// Parsed with DateTime.TryParse and matched exactly against the stored date; text that
            /// fails to parse is silently ignored.
            /// </summary>
            public string date { get; set; }
            /// <summary>
            /// Used as a lower bound on the time of day: "08:30" keeps entries at or after 08:30 on
            /// any day.
            /// </summary>
            public string time { get; set; }
            public string subject { get; set; }
            public string detail { get; set; }

            public List<SortModel> sortKeys { get; set; } = null;
        }

        /// <summary>
        /// name is one of date, time, ip, username, agent, type, operation, result or subject, and
        /// order is asc or desc. Both are compared case-sensitively.
        /// </summary>
        public class SortModel
        {
            public string order { get; set; }
            public string name { get; set; }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<IHttpActionResult> GetRecords(Model model)
        {
            await CheckPermission(this);

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                // Where(m => true) only yields an IQueryable to which filters can be appended.
                // Nothing runs against the database until ToList or Count.
                var select = db.tbl_Logs.Where(m => true);

                // Text filters are case-insensitive substring matches because both sides are
                // lowercased: "192.168" matches any address containing it.
                if (!string.IsNullOrEmpty(model.ip)) select = select.Where(m => m.ClientIp.ToLower().Contains(model.ip.ToLower()));
                if (!string.IsNullOrEmpty(model.username)) select = select.Where(m => m.Username.ToLower().Contains(model.username.ToLower()));
                if (!string.IsNullOrEmpty(model.date) && DateTime.TryParse(model.date, out DateTime date)) select = select.Where(m => m.Date == date);
                if (!string.IsNullOrEmpty(model.time) && TimeSpan.TryParse(model.time, out TimeSpan fromTime)) select = select.Where(m => m.Time >= fromTime);

                if (!string.IsNullOrEmpty(model.subject)) select = select.Where(m => m.Subject.ToLower().Contains(model.subject.ToLower()));
                if (!string.IsNullOrEmpty(model.useragent)) select = select.Where(m => m.ClientAgent.ToLower().Contains(model.useragent.ToLower()));
                if (!string.IsNullOrEmpty(model.operation)) select = select.Where(m => m.Operation.ToLower().Contains(model.operation.ToLower()));
                if (!string.IsNullOrEmpty(model.type)) select = select.Where(m => m.EntityType.ToLower().Contains(model.type.ToLower()));
                if (!string.IsNullOrEmpty(model.result)) select = select.Where(m => m.ResultCode.ToLower().Contains(model.result.ToLower()));
                if (!string.IsNullOrEmpty(model.detail)) select = select.Where(m => m.Detail.ToLower().Contains(model.detail.ToLower()));


                if (model.sortKeys != null && model.sortKeys.Count > 0)
                {
                    // Reverse changes the client's list in place, so the last key sent becomes the
                    // primary sort. For example, [date asc, ip desc] orders by ClientIp
                    // descending, then Date ascending. The reversed list is also what returns in
                    // the response's model field.
                    model.sortKeys.Reverse();
                    var col = model.sortKeys[0];
                    // Used when the primary key's name or order matches none of the branches
                    // below: highest Id first.
                    var selectOrder = select.OrderByDescending(m => m.Id);
                    if (col.name.Equals("date") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.Date);
                    }
                    if (col.name.Equals("date") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.Date);
                    }
                    if (col.name.Equals("time") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.Time);
                    }
                    if (col.name.Equals("time") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.Time);
                    }
                    if (col.name.Equals("ip") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.ClientIp);
                    }
                    if (col.name.Equals("ip") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.ClientIp);
                    }
                    if (col.name.Equals("username") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.Username);
                    }
                    if (col.name.Equals("username") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.Username);
                    }
                    if (col.name.Equals("agent") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.ClientAgent);
                    }
                    if (col.name.Equals("agent") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.ClientAgent);
                    }
                    if (col.name.Equals("type") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.EntityType);
                    }
                    if (col.name.Equals("type") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.EntityType);
                    }
                    if (col.name.Equals("operation") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.Operation);
                    }
                    if (col.name.Equals("operation") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.Operation);
                    }
                    if (col.name.Equals("result") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.ResultCode);
                    }
                    if (col.name.Equals("result") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.ResultCode);
                    }
                    if (col.name.Equals("subject") && col.order.Equals("desc"))
                    {
                        selectOrder = select.OrderByDescending(m => m.Subject);
                    }
                    if (col.name.Equals("subject") && col.order.Equals("asc"))
                    {
                        selectOrder = select.OrderBy(m => m.Subject);
                    }

                    // The remaining keys become ThenBy or ThenByDescending in reversed order; a
                    // key matching no branch is skipped.
                    for (int i = 1; i < model.sortKeys.Count; i++)
                    {
                        var sortKeyItem = model.sortKeys[i];
                        if (sortKeyItem.name.Equals("date") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.Date);
                        }
                        if (sortKeyItem.name.Equals("date") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.Date);
                        }
                        if (sortKeyItem.name.Equals("time") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.Time);
                        }
                        if (sortKeyItem.name.Equals("time") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.Time);
                        }
                        if (sortKeyItem.name.Equals("ip") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.ClientIp);
                        }
                        if (sortKeyItem.name.Equals("ip") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.ClientIp);
                        }
                        if (sortKeyItem.name.Equals("username") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.Username);
                        }
                        if (sortKeyItem.name.Equals("username") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.Username);
                        }
                        if (sortKeyItem.name.Equals("agent") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.ClientAgent);
                        }
                        if (sortKeyItem.name.Equals("agent") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.ClientAgent);
                        }
                        if (sortKeyItem.name.Equals("type") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.EntityType);
                        }
                        if (sortKeyItem.name.Equals("type") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.EntityType);
                        }
                        if (sortKeyItem.name.Equals("operation") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.Operation);
                        }
                        if (sortKeyItem.name.Equals("operation") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.Operation);
                        }
                        if (sortKeyItem.name.Equals("result") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.ResultCode);
                        }
                        if (sortKeyItem.name.Equals("result") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.ResultCode);
                        }
                        if (sortKeyItem.name.Equals("subject") && sortKeyItem.order.Equals("desc"))
                        {
                            selectOrder = selectOrder.ThenByDescending(m => m.Subject);
                        }
                        if (sortKeyItem.name.Equals("subject") && sortKeyItem.order.Equals("asc"))
                        {
                            selectOrder = selectOrder.ThenBy(m => m.Subject);
                        }
                    }
                    select = selectOrder;
                }
                else
                {
                    // Without sort keys the newest dates come first. Both branches leave the query
                    // ordered, which Entity Framework requires before Skip.
                    select = select.OrderByDescending(m => m.Date);
                }


                // page 2 with rowCount 20 skips 40 rows and returns the 41st to 60th.
                var logs = select.Skip(model.page * model.rowCount).Take(model.rowCount).ToList();

                // A null Date or Time becomes null. Otherwise date is written as year/month/day
                // with slashes, and time as hours, minutes and seconds with colons.
                var resDec = logs.Select(m => new
                {
                    id = m.Id,
                    date = m.Date?.ToString("yyyy/MM/dd"),
                    time = m.Time?.ToString("hh':'mm':'ss"),
                    username = m.Username,
                    operation = m.Operation,
                    result = m.ResultCode,
                    subject = m.Subject,
                    agent = m.ClientAgent,
                    ip = m.ClientIp,
                    detail = m.Detail,
                    type = m.EntityType
                }).ToList();

                new BLL.Process.DataSource.Logger().Enabled = false;

                // Holds one flag per row, in the same order as rows. It is false for unsigned rows
                // without calling CheckSign, and otherwise the result of CheckSign.
                var certs = logs.Select(m => m.Sign != null && LogManager.Instance.CheckSign(m)).ToList();

                // The page count runs a second query over the whole filtered set. 45 rows at 20
                // per page give floor(44/20)+1 = 3, 40 rows give 2, and 0 rows give floor(-0.05)+1
                // = 0.
                var count = Math.Floor((double)(select.Count() - 1) / model.rowCount) + 1;



                // Besides rows and the page count, the response echoes page and the request model
                // and adds the license's SecurityCert flag.
                return Ok(new { rows = resDec, allRow = count, certs, page= model.page, model=model , certsec = ClientLicenseManager.GetInstance(false).License.SecurityCert });
            }
        }
    }
}
