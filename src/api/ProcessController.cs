/*
 * Starts workflow processes for the signed-in user, either from one request or from a list of
 * requests. Both endpoints clear the form model cache, build route info for logging, load the
 * caller's user record, and then run ProcessStartHelper.startProcess inside a single database
 * transaction. The transaction is committed on success. On any failure it is rolled back and the
 * original exception is rethrown to the caller. The client receives only a result flag of true.
 */
using BLL;
using BLL.Forms;
using BLL.FormManager;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using BLL.Process;
using BLL.Log;
using BLL.Email;
using BLL.Security;
using BLL.Workflow;
using System.Data.Entity;
using BLL.Dashboard;
using static BLL.Log.LogManager;

namespace Web.api
{
    public class ProcessController : ApiController
    {
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> start(ProcessStartHelper.StartProcessModel model)
        {
            // Clears the cached form models before any process start reads them.
            FormModelHelper.FormCacher.clear();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                var user = Users.getUserByUsername(User.Identity.Name);


                // Everything startProcess writes through this context belongs to this transaction,
                // so nothing it did stays committed if a later step throws.
                var transaction = db.Database.BeginTransaction();

                try
                {
                    await ProcessStartHelper.startProcess(routeInfo, db, user, model);

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // A bare throw keeps the original exception and stack trace after the
                    // rollback.
                    throw;
                }


                db.SaveChanges();


                return Ok(new { result = true });
            }

        }


        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> startBatch(List<ProcessStartHelper.StartProcessModel> model)
        {
            using DashboardAppDataEntities db = new DashboardAppDataEntities();

            var routeInfo = LogManager.GetRouteInfo(this);
            FormModelHelper.FormCacher.clear();
            var user = Users.getUserByUsername(User.Identity.Name);

            // One transaction covers the whole list, so the batch succeeds or fails as a unit.
            var transaction = db.Database.BeginTransaction();

            try
            {
                // Every item shares the same context, route info, user and transaction. If any
                // start throws, WhenAll faults, the catch rolls back all items, and the exception
                // reaches the caller. An empty list commits nothing and still returns true.
                await Task.WhenAll(model.Select(async item => await ProcessStartHelper.startProcess(routeInfo, db, user, item)).ToList());

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw;
            }


            db.SaveChanges();


            return Ok(new { result = true });
        }
    }

}
