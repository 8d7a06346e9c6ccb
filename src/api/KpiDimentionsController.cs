/*
 * Serves web API actions that list, look up, create, rename and delete KPI dimensions, each
 * mirrored by an nvarchar column of the same name in dbo.kpi_Values. Every action runs the
 * Users_ChangeData permission check before opening a DashboardAppDataEntities context. Save and
 * delete open a transaction and run raw ALTER or sp_rename SQL before SaveChanges and Commit, so
 * the schema change and the row change commit together. QuoteIdentifier and EscapeLiteral build
 * the names placed in that SQL text.
 */
using BLL.KPI.KpiModels;
using BLL.Process;
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;

namespace Web.api
{
    public class KpiDimentionsController : ApiController
    {
        [HttpGet]
        public object get()
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                // ToList loads the dimension rows first, so the DimentionModel constructor runs in
                // memory and is not translated to SQL.
                return ctx.kpi_Dimentions.ToList().Select(m =>
                    new DimentionModel(m)
                ).ToList();
            }
        }

        [HttpGet]
        public object getKpiDimentions(int id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                // The kpiId filter and the step to the linked dimension run in SQL; an id with no
                // links yields an empty list.
                return ctx.kpi_Kpi_Dimention.Where(m => m.kpiId == id).Select(m => m.kpi_Dimentions).ToList().Select(m =>
                 new DimentionModel(m)
                ).ToList();
            }
        }

        [HttpPost]
        public void delete(int id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            using (var dbTransaction = ctx.Database.BeginTransaction())
            {
                List<kpi_Kpi_Dimention> dbModelsToDelete = ctx.kpi_Kpi_Dimention.Where(m => m.DimentionId == id).ToList();
                var kpiListString = ctx.kpi_Kpi_Dimention.Where(m => m.DimentionId == id).Select(m => m.kpi_Kpis.Name).ToList();

                // Any link to a KPI stops the delete with a message naming the linked KPIs, joined
                // by " - ", so the removals below only run when no links exist.
                if (dbModelsToDelete.Count > 0)
                    throw new UserErrorException("این بُعد با یک یا چند شاخص در ارتباط است. قبل از حذف لازم است ارتباط بین شاخص\u200Cها و این بُعد را حذف کنید. اسامی شاخص\u200Cها: " + string.Join(" - ", kpiListString));

                ctx.kpi_Kpi_Dimention.RemoveRange(dbModelsToDelete);

                var model = ctx.kpi_Dimentions.FirstOrDefault(m => m.Id == id);

                ctx.kpi_Dimentions.Remove(model);

                // IF EXISTS keeps the drop from failing when the column is already gone. The drop
                // and the row's removal commit together.
                var dropSql = string.Format("alter table dbo.kpi_Values DROP COLUMN IF EXISTS {0};", QuoteIdentifier(model.Name));
                ctx.Database.ExecuteSqlCommand(dropSql);

                try
                {
                    ctx.SaveChanges();
                    dbTransaction.Commit();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        [HttpPost]
        public object save(DimentionModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            using (var dbTransaction = ctx.Database.BeginTransaction())
            {
                var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);

                kpi_Dimentions dbModel = new kpi_Dimentions();
                var sql = "";
                if (model.id == 0)
                {
                    ctx.kpi_Dimentions.Add(dbModel);
                    dbModel.CreateDate = DateTime.Now;
                    dbModel.Owner = user.Id;
                    // A new dimension gets a column named after it; a name like a]b becomes the
                    // column [a]]b].
                    sql = string.Format("alter table dbo.kpi_Values add {0} nvarchar(4000)", QuoteIdentifier(model.name));
                }
                else
                {
                    dbModel = ctx.kpi_Dimentions.FirstOrDefault(m => m.Id == model.id);
                    // The old name is read from the stored row before the assignment below
                    // overwrites it. It is bracket-quoted and then quote-doubled for its N'...'
                    // literal, while the new name is only quote-doubled because sp_rename takes it
                    // without brackets.
                    sql = string.Format("EXEC sp_rename N'[kpi_Values].{0}', N'{1}', 'COLUMN';", EscapeLiteral(QuoteIdentifier(dbModel.Name)), EscapeLiteral(model.name));
                }

                // The ALTER runs in the transaction of the save, so the column changes only if
                // the save succeeds.
                ctx.Database.ExecuteSqlCommand(sql);

                dbModel.Name = model.name;
                dbModel.Desc = model.desc;
                dbModel.EditDate = DateTime.Now;
                dbModel.EditUser = user.Id;
                ctx.SaveChanges();
                dbTransaction.Commit();
                // SaveChanges fills in the generated key of a new row, so the returned model
                // carries the id later renames or deletes need.
                model.id = dbModel.Id;
                return model;
            }
        }

        private static string QuoteIdentifier(string name)
        {
            // Doubles closing brackets so the name stays one identifier: null gives [] and a]b
            // gives [a]]b].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes for use inside a SQL string literal, so O'x becomes O''x; null
            // gives an empty string.
            return (value ?? "").Replace("'", "''");
        }
    }
}
