/*
 * Web API endpoints that manage calculated columns, measures and calculated tables on data
 * sources. They keep each tbl_OlapCalculatedColumn record in step with the tabular model returned
 * by OlapHelper.getDatabase. On report-model sources a column is a SQL expression whose type is
 * read by probing the source table. On other sources it becomes a DAX measure or calculated
 * column, which is refreshed and pushed to the server before the record is saved. After every
 * change, DatasourceColumns.Instance.Reset(id) is called so later readers of that cache, such as
 * getDatasources, see the new column set.
 */
using BLL.ApplicationLicense;
using BLL.Identity;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.Json;
using BLL.Process.OLAP;
using BLL.Security;
using BLL.Services;
using EDMs;
using Microsoft.AnalysisServices.Tabular;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using static Web.WebApiConfig;
using DataProvider = BLL.Process.DataProvider;
using DataSource = BLL.Process.DataSource;

namespace Web.api
{
    public class OlapController : ApiController
    {

        /// <summary>
        /// Rebuilds the whole model; needs the Users_ChangeData functional permission and a license
        /// with the Dax flag.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void Rebuild()
        {
            var rinfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, rinfo);
            var licenseManager = ClientLicenseManager.GetInstance(false);
            // A missing manager, a missing license or a Dax value of false or null all fail this
            // `!= true` test and raise a user error.
            if (licenseManager?.License?.Dax != true)
            {
                throw new UserErrorException("ماژول استفاده از مدل داده‌ای برای شما فعال نیست.");
            }
            OlapHelper.RebuildModel(rinfo);
        }


        /// <summary>
        /// Returns the stored name and formula plus date-segmentation info derived from the record;
        /// only DAX formulas need the module check.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getCalculatedColumn(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var column = db.tbl_OlapCalculatedColumn.Find(id);
                if (column.FormulaType == (int)OlapHelper.ColumnType.dax)
                    OlapHelper.checkModule();
                return Ok(new
                {
                    name = column.Name,
                    formula = column.Formula,
                    dateSegmentation = AnalysisHelper.DataObjects.Hierarchy.getFromCalculate(column)
                });
            }
        }


        /// <summary>
        /// Removes a calculated column from the tabular model (analytical sources only) and then
        /// from the database, after checking edit rights on its data source.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void deleteColumn(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var column = db.tbl_OlapCalculatedColumn.Find(id);
                var datasource = db.tbl_DataSources.Find(column.DatasourceId);
                Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, (int)datasource.Id, (int)Permissions.PermissionType.Edit, User.Identity.Name, LogManager.GetRouteInfo(this));
                if (datasource.ModelType == (int)EnumData.ModelType.analytical)
                {
                    // The model is changed before the record is removed, so if the module check or
                    // the server update throws, the database row stays.
                    OlapHelper.checkModule();
                    using (var server = new Server())
                    {
                        var dbModel = OlapHelper.getDatabase(server, db);
                        // The Contains check lets the delete go through even when the model no
                        // longer holds the column.
                        if (dbModel.Model.Tables[datasource.TableName].Columns.Contains(column.Name))
                        {
                            var col = dbModel.Model.Tables[datasource.TableName].Columns[column.Name];
                            dbModel.Model.Tables[datasource.TableName].Columns.Remove(col);
                        }
                        // The table is refreshed and updated even when nothing was removed.
                        dbModel.Model.Tables[datasource.TableName].RequestRefresh(RefreshType.Automatic);
                        dbModel.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    }
                }
                db.tbl_OlapCalculatedColumn.Remove(column);
                db.SaveChanges();
                // Clears the cached column list for this source so the removed column stops being
                // offered.
                DataProvider.TableForm.DatasourceColumns.Instance.Reset(datasource.Id);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken()]
        public async Task<IHttpActionResult> addColumn(OlapHelper.AddColumnModel model)
        {
            // a column (a formula, SQL on a source of the report model) changes the source: its edit right
            Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, model.datasourceId, (int)Permissions.PermissionType.Edit, User.Identity.Name, LogManager.GetRouteInfo(this));
            // Any failure inside addColumnImp, including its user errors, is rethrown as a user
            // error whose message has been passed through replaceErrorDatasource.
            try
            {
                var findColumn = await addColumnImp(model, true, LogManager.GetRouteInfo(this));

                return Ok(new
                {
                    name = findColumn.Name,
                    dataType = findColumn.DataType,
                    formula = findColumn.Formula,
                    isMeasure = model.isMeasure,
                    dataInfo = AnalysisHelper.DataObjects.Hierarchy.getFromCalculate(findColumn)
                });
            }
            catch (Exception e)
            {
                throw new UserErrorException(OlapHelper.replaceErrorDatasource(e.Message));
            }
        }

        /// <summary>
        /// Creates or edits a calculated column or measure; model.id of 0 means a new one. With
        /// addToDb false a new record is never attached to the context, so SaveChanges does not
        /// insert it.
        /// </summary>
        public static async Task<tbl_OlapCalculatedColumn> addColumnImp(OlapHelper.AddColumnModel model, bool addToDb, LogManager.RouteInfo rinfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var datasource = db.tbl_DataSources.Find(model.datasourceId);
                // Excludes the record's own id, so saving an edit under its current name is not a
                // duplicate.
                var nameIsDuplicated = db.tbl_OlapCalculatedColumn.Any(m => m.DatasourceId == model.datasourceId && m.Name == model.name && m.Id != model.id);
                var findColumn = db.tbl_OlapCalculatedColumn.FirstOrDefault(m => m.Id == model.id);


                string name = "";
                if (model.id == 0)
                {
                    findColumn = new tbl_OlapCalculatedColumn();
                    if (addToDb)
                        db.tbl_OlapCalculatedColumn.Add(findColumn);
                    findColumn.FormulaType = (int)OlapHelper.ColumnType.dax;
                    findColumn.DatasourceId = model.datasourceId;
                    findColumn.ColumnType = model.isMeasure ? (int)OlapHelper.columnTypeEnum.measure : (int)OlapHelper.columnTypeEnum.column;
                }

                // Keeps the old name for an edit (or the requested name for a new item); it is
                // used to find and replace the existing model object. Example: renaming "A" to "B"
                // gives name "A", so "A" is removed and "B" added.
                name = findColumn.Name ?? model.name;

                findColumn.Name = model.name;
                findColumn.Formula = model.formula;

                // Report-model sources store the formula as SQL and never touch the tabular model.
                if (datasource.ModelType == (int)EnumData.ModelType.report)
                {
                    // Rejects a name that matches a plain source column (CalcId 0) or another
                    // calculated column of the same source.
                    if (!(AnalysisHelper.GetDatasourceDimention(model.datasourceId).Hierarchies.Any(m => m.Name == model.name && m.CalcId == 0) || nameIsDuplicated))
                    {
                        findColumn.Name = model.name;
                        // nvarchar is the fallback type, kept when the probe below fails for any
                        // reason.
                        findColumn.DataType = (int)EnumData.dynamicPropertiesDataType.nvarchar;

                        try
                        {
                            using (var conn = new System.Data.SqlClient.SqlConnection(db.Database.Connection.ConnectionString))
                            {
                                conn.Open();
                                // The table is aliased as [id<datasource id>], e.g. [id7] for
                                // source 7, so the formula can refer to columns through that
                                // alias.
                                var cmd = new System.Data.SqlClient.SqlCommand($"select top 1 {model.formula} from [{datasource.TableName}] as [id{datasource.Id}]", conn);
                                // SchemaOnly returns column metadata without reading rows; the
                                // first result column's type name is mapped through GetDaxType.
                                string dataType = cmd.ExecuteReader(CommandBehavior.SchemaOnly).GetSchemaTable().Rows[0]?["DataTypeName"].ToString();
                                findColumn.DataType = DataSource.Helper.GetDaxType(dataType);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Overrides the dax formula type set for new records, marking this one as
                        // SQL.
                        findColumn.FormulaType = (int)OlapHelper.ColumnType.sql;
                        db.SaveChanges();
                        DataProvider.TableForm.DatasourceColumns.Instance.Reset(datasource.Id);
                        return findColumn;
                    }

                    throw new UserErrorException("نام انتخابی تکراری است");
                }
                else
                {
                    // Other model types need the module and edit the tabular model directly.
                    OlapHelper.checkModule();
                    using (var server = new Server())
                    {
                        var dbModel = OlapHelper.getDatabase(server, db);
                        if (model.isMeasure)
                        {
                            // A new measure whose name already exists in the model, but not among
                            // this source's records, is dropped before being added again.
                            var hasNew = model.id == 0 && dbModel.Model.Tables[datasource.TableName].Measures.Contains(name);
                            if (!nameIsDuplicated & hasNew)
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Measures[name];
                                dbModel.Model.Tables[datasource.TableName].Measures.Remove(found);
                            }

                            // The duplicate check comes after that removal, whose condition
                            // excludes duplicates, so a duplicate name never removes an existing
                            // model measure.
                            if (nameIsDuplicated)
                                throw new UserErrorException("نام ستون تکراری است");

                            // For an edit this drops the measure under its old name, so the Add
                            // below replaces it, possibly under a new name.
                            if (dbModel.Model.Tables[datasource.TableName].Measures.Contains(name))
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Measures[name];
                                dbModel.Model.Tables[datasource.TableName].Measures.Remove(found);
                            }

                            dbModel.Model.Tables[datasource.TableName].Measures.Add(new Measure
                            {
                                Name = model.name,
                                Expression = DataProvider.DaxUtils.replaceToDaxFormat(model.formula, null)
                            });
                        }
                        else
                        {
                            // a column of the source itself is a duplicate too, as in the report model
                            nameIsDuplicated |= AnalysisHelper.GetDatasourceDimention(model.datasourceId).Hierarchies.Any(m => m.Name == model.name && m.CalcId == 0);
                            var hasNew = model.id == 0 && dbModel.Model.Tables[datasource.TableName].Columns.Contains(name);
                            // Same replacement steps as for measures, but on the table's columns.
                            if (!nameIsDuplicated & hasNew)
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Columns[name];
                                dbModel.Model.Tables[datasource.TableName].Columns.Remove(found);
                            }

                            if (nameIsDuplicated)
                                throw new UserErrorException("نام ستون تکراری است");

                            if (dbModel.Model.Tables[datasource.TableName].Columns.Contains(name))
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Columns[name];
                                dbModel.Model.Tables[datasource.TableName].Columns.Remove(found);
                            }

                            dbModel.Model.Tables[datasource.TableName].Columns.Add(new CalculatedColumn
                            {
                                Name = model.name,
                                Expression = DataProvider.DaxUtils.replaceToDaxFormat(model.formula, null),
                            });
                        }
                        // Relations of this source are dropped and rebuilt around the change.
                        OlapHelper.DeleteRelationsWithoutProcess(db, dbModel, datasource.Id);
                        OlapHelper.DeleteAndAddRelations(db, dbModel, datasource.Id);
                        // A full refresh makes the server compute the new column's values; Update
                        // then sends every pending change to the server.
                        dbModel.Model.Tables[datasource.TableName].RequestRefresh(RefreshType.Full);
                        dbModel.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);

                        if (model.isMeasure)
                        {
                            // DataType and ErrorMessage are read after the update, once the server
                            // has evaluated the expression.
                            var measure = dbModel.Model.Tables[datasource.TableName].Measures[model.name];
                            findColumn.DataType = (int)measure.DataType;
                            if (!String.IsNullOrEmpty(measure.ErrorMessage))
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Measures[model.name];
                                dbModel.Model.Tables[datasource.TableName].Measures.Remove(found);
                                dbModel.Model.Tables[datasource.TableName].RequestRefresh(RefreshType.Automatic);
                                dbModel.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);

                                throw new UserErrorException(measure.ErrorMessage);
                            }
                        }
                        else
                        {
                            var col = dbModel.Model.Tables[datasource.TableName].Columns[model.name];
                            findColumn.DataType = (int)col.DataType;
                            if (!String.IsNullOrEmpty(col.ErrorMessage))
                            {
                                var found = dbModel.Model.Tables[datasource.TableName].Columns[model.name];
                                dbModel.Model.Tables[datasource.TableName].Columns.Remove(found);
                                dbModel.Model.Tables[datasource.TableName].RequestRefresh(RefreshType.Automatic);
                                dbModel.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                                throw new UserErrorException(col.ErrorMessage);
                            }
                        }

                        // The record is saved only after the model accepted the expression; the
                        // source's column list and cache are then cleared.
                        db.SaveChanges();
                        DataProvider.TableForm.DatasourceColumns.Instance.Reset(datasource.Id);
                        await DataSources.ClearCache((int)datasource.Id, rinfo);
                        return findColumn;
                    }
                }
            }
        }

        /// <summary>
        /// Takes a datasource id, not a table id, and returns the first calculated table stored for
        /// that source.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getCalcTable(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var model = db.tbl_OlapCalculatedTables.FirstOrDefault(m => m.DatasourceId == id);
                if (model == null)
                    throw new System.Exception("شناسه نامعتبر است");
                // Stays null when the model has no such table, the table has no partitions, or the
                // first partition has no error.
                string message = "";
                using (var server = new Server())
                {
                    var dbModel = OlapHelper.getDatabase(server, db);
                    // Model tables for calculated tables are named "<Id>_<Name>", e.g. Id 3 and
                    // Name "Sales" give "3_Sales".
                    string tableName = $"{model.Id}_{model.Name}";
                    message = dbModel.Model.Tables.FirstOrDefault(m => m.Name == tableName)?.Partitions?.FirstOrDefault()?.ErrorMessage;
                }
                return Ok(new
                {
                    id = model.Id,
                    name = model.Name,
                    formula = model.Formula,
                    messageError = message
                });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult addTable(OlapHelper.AddColumnModel model)
        {
            // All validation and model work is done by OlapHelper.addCalculatedTableImpl, which
            // receives the current user's name.
            return Ok(OlapHelper.addCalculatedTableImpl(model, User.Identity.Name));
        }

        [HttpGet]
        public IHttpActionResult getDatasources()
        {
            // Lists every cached data source with its columns; the outer query is deferred and
            // runs when the response is serialized.
            var datasources = from m in DataProvider.TableForm.DatasourceColumns.Instance.datasources
                         select new
                         {
                             id = m.datasource.Id,
                             name = m.datasource.Name,
                             columns = (from c in m.columns
                                        select new
                                        {
                                            name = c.name,
                                            caption = c.caption,
                                            dataType = c.type
                                        }).ToList()
                         };
            return Ok(datasources);
        }

    }
}
