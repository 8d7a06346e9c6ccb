/*
 * Backs up and restores the SQL tables behind dynamic forms by copying each one into a new table,
 * and records each copy in tbl_FormBackups with a JSON BackupModel that lists the tables, their
 * column maps and the counts. addBackupTables rebuilds a form's table layout from its stored JSON
 * detail: one entry for the main table and one for each grid, multi-select dropdown or file
 * control, recursing into grids. backupQuery counts the rows and runs one SELECT INTO per table.
 * restoreQuery reverses this by matching tables and columns by name, truncating each table and
 * reinserting the rows. BackupAll groups one backup per form, plus one for the workflow tables,
 * under a parent row whose id the children hold in Parent; RestoreAll and DeleteAll act on those
 * children. Each endpoint opens a transaction, commits on success, and rolls back and rethrows
 * from its try block.
 */
using BLL.Forms;
using BLL.Process.DataCompare;
using EDMs;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web.Http;
using System.Linq;
using System;
using static Web.api.FormBackupsController.BackupModel;
using System.Web.ClientServices.Providers;

namespace Web.api
{

    public class FormBackupsController : ApiController
    {


        /// <summary>
        /// Backs up one form with parent 0. After commit, the stored Model JSON is read back only
        /// to build the response counts.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Backup(int id)
        {

            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();

                try
                {
                    var item = Backup_impl(db, id, System.DateTime.Now);

                    

                    tr.Commit();

                    // DeserializeAnonymousType reads just table_count and row_count from the full
                    // BackupModel JSON and ignores the tables list in it.
                    var itemJson = JsonConvert.DeserializeAnonymousType(item.Model, new { table_count = 0, row_count = 0 });

                    return Ok(new
                    {
                        id = item.Id,
                        formId = id,
                        date = item.Date,
                        table_count = itemJson.table_count,
                        row_count = itemJson.row_count

                    });
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Workflow tables are copied as one extra backup in BackupAll and rebuilt from their live
        /// columns in RestoreAll. They belong to no form, so that backup row has a null FormId.
        /// </summary>
        string[] workflowTables = new string[] { "wrk_WorkflowInstancesHistory", "wrk_WorkflowAssignees", "wrk_WorkflowInstances" };
        /// <summary>
        /// Backs up every form under one parent tbl_FormBackups row, then the workflow tables, and
        /// returns both the per-form entries and the totals.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BackupAll()
        {

            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();

                // The parent row is saved first so that it gets its Id. Every child backup stores
                // that Id in Parent, which is how RestoreAll and DeleteAll find them. The parent's
                // own Model ends up holding only the totals and no table list.
                var allItem = new tbl_FormBackups();
                allItem.Date = DateTime.Now;
                db.tbl_FormBackups.Add(allItem);
                db.SaveChanges();

                try
                {

                    // Form ids are loaded into a list before any backup starts. Each Backup_impl
                    // call then issues its own queries and saves on the same context, and all
                    // children share the parent's Date.
                    var logs = db.tbl_Forms.Select(m => m.Id).ToList()
                        .Select(m =>
                        {
                            var item = Backup_impl(db, m, allItem.Date, allItem.Id);
                            var itemJson = JsonConvert.DeserializeAnonymousType(item.Model, new { table_count = 0, row_count = 0 });
                            return new
                            {
                                id = item.Id,
                                formId = item.FormId,
                                date = item.Date,
                                table_count = itemJson.table_count,
                                row_count = itemJson.row_count

                            };
                        }).ToList();

                    var wfLogs = workflowTables.Select(m =>
                    {

                        return getInfoFromTable(db, m);

                    }).ToList();
                    // Passing null as formId marks this child as the workflow backup, and
                    // RestoreAll tells it apart from the form backups by that null.
                    var store = backupQuery(wfLogs, db, null, allItem.Date, allItem.Id);


                    // The totals sum only the per-form entries in logs and leave out the workflow
                    // copy in store. With two forms holding 3 and 5 rows, row_count is 8 whatever
                    // the workflow tables contain.
                    var table_count = logs.Sum(m => m.table_count);
                    var row_count = logs.Sum(m => m.row_count);

                    allItem.Model = JsonConvert.SerializeObject(new
                    {
                        table_count,
                        row_count,
                    });
                    db.SaveChanges();

                    tr.Commit();

                    return Ok(new
                    {
                        tables = logs,
                        item = new
                        {
                            id = allItem.Id,
                            date = allItem.Date,
                            table_count,
                            row_count,
                        }

                    });

                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }





        /// <summary>
        /// Describes a table by its live schema. Every column name from INFORMATION_SCHEMA.COLUMNS
        /// becomes a Map whose name equals its columnName, so restore matches workflow columns
        /// purely by column name. The table name goes in as a query parameter, and an unknown name
        /// yields an empty column list.
        /// </summary>
        private BackupModel.BackupModelItem getInfoFromTable(DashboardAppDataEntities db, string tableName)
        {
            var columns = db.Database.SqlQuery<string>("select t.COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS t where t.TABLE_NAME=@p0", tableName).ToList();


            return new BackupModel.BackupModelItem
            {
                table = tableName,
                list = columns.Select(m => new BackupModel.BackupModelItem.Map
                {
                    columnName = m,
                    name = m
                }).ToList(),

            };
        }

        /// <summary>
        /// Loads the form by id, rebuilds its table layout from the JSON in form.Detail, and hands
        /// the layout to backupQuery with the given date and parent.
        /// </summary>
        private tbl_FormBackups Backup_impl(DashboardAppDataEntities db, int formId, DateTime? date, long parent = 0)
        {

            var form = db.tbl_Forms.FirstOrDefault(m => m.Id == formId);
            var controls = Tables.GetAllControls(JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail)).ToList();


            var tables = new List<BackupModelItem>();
            tables.Clear();
            addBackupTables(controls, form.TableName, tables);

            return backupQuery(tables, db, formId, date, parent);
        }


        /// <summary>
        /// Records one backup row and creates one copy table for each entry in tables; parent 0
        /// marks a standalone backup.
        /// </summary>
        private tbl_FormBackups backupQuery(List<BackupModelItem> tables, DashboardAppDataEntities db, int? formId, DateTime? date, long parent = 0)
        {

            // One count query per table, joined with union all, returns one row per table. For
            // tables A and B the text is select count(*) from [A] union all select count(*) from
            // [B], and counts of 3 and 5 give a rowCount of 8.
            var query = tables.Select(m => $"select count(*) from [{m.table}]").ToList();

            string queryString = string.Join(" union all ", query);

            var rowCounts = db.Database.SqlQuery<int>(queryString).ToList();

            var rowCount = rowCounts.Sum();
            var item = new tbl_FormBackups();
            db.tbl_FormBackups.Add(item);

            item.FormId = formId;
            item.Date = date;
            item.Parent = parent;
            item.Model = "";
            item.Model = JsonConvert.SerializeObject(new BackupModel
            {
                tables = tables,
                table_count = tables.Count,
                row_count = rowCount,

            });
            // SaveChanges must run before the copies are made, because getTableName embeds
            // item.Id, which is assigned only once the row is inserted.
            db.SaveChanges();

            tables.ForEach(t =>
            {

                // SELECT INTO creates the copy table with only the mapped columns, and it fails if
                // that name already exists. The backup id in the name keeps copies from different
                // backups apart.
                string query = $@"select {string.Join(", ", t.list.Select(c => $"[{c.columnName}]"))} into [{getTableName(t, item)}] from [{t.table}]";
                db.Database.ExecuteSqlCommand(query);
            });

            return item;

        }

        /// <summary>
        /// Restores a single backup into its form's current tables. An unknown id reaches
        /// restore_impl as null and makes it throw, which rolls back the transaction.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Restore(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();
                try
                {


                    var item = db.tbl_FormBackups.FirstOrDefault(m => m.Id == id);

                    restore_impl(db, item);

                    tr.Commit();

                    return Ok();
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Restores every child of parent backup id. Form children go through their forms' current
        /// layout, and the workflow child uses a layout read from the live workflow table schemas.
        /// </summary>
        [HttpPost]
        public IHttpActionResult RestoreAll(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();
                try
                {
                    // Form children are restored first, then the child with a null FormId.
                    db.tbl_FormBackups.Where(m => m.Parent == id && m.FormId != null).ToList()
                        .ForEach(m =>
                        {
                            restore_impl(db, m);
                        });

                    db.tbl_FormBackups.Where(m => m.Parent == id && m.FormId == null).ToList()
                        .ForEach(m =>
                        {
                            var tables = workflowTables.Select(mx => getInfoFromTable(db, mx)).ToList();
                            restoreQuery(db, tables, m);
                        });
                    tr.Commit();

                    return Ok();
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The form's current layout, not the one stored in the backup, decides which tables and
        /// columns receive data. restoreQuery skips any table the form no longer has.
        /// </summary>
        private void restore_impl(DashboardAppDataEntities db, tbl_FormBackups item)
        {
            if (item == null)
            {
                throw new Exception("شناسه نامعتبر");
            }

            var form = db.tbl_Forms.FirstOrDefault(m => m.Id == item.FormId);

            var controls = Tables.GetAllControls(JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail)).ToList();


            var tables = new List<BackupModelItem>();
            addBackupTables(controls, form.TableName, tables);

            restoreQuery(db, tables, item);
        }

        /// <summary>
        /// For each table stored in the backup's Model, finds the current table with the same name
        /// and pairs backed-up columns with current ones by logical name. Only pairs found on both
        /// sides are copied, so a control whose SQL column was renamed still lands in its new
        /// column, while added or removed controls are left out.
        /// </summary>
        private void restoreQuery(DashboardAppDataEntities db, List<BackupModelItem> tables, tbl_FormBackups item)
        {

            JsonConvert.DeserializeObject<BackupModel>(item.Model)
               ?.tables.ForEach(backup =>
               {
                   var find = tables.FirstOrDefault(m => m.table == backup.table);
                   if (find != null)
                   {

                       // Example: if the backup maps name title to column c1 and the current
                       // layout maps title to c7, the insert reads [c1] from the copy table and
                       // writes [c7].
                       var srcs = backup.list.Select(c => new
                       {
                           src = c,
                           dst = find.list.FirstOrDefault(f => f.name == c.name)
                       })
                      .ToList();

                       var srcsColumns = srcs.Where(m => m.dst != null)
                                            .Select(c => c.src)
                                               .ToList();
                       var dstsColumns = srcs.Where(m => m.dst != null)
                           .Select(c => c.dst)
                               .ToList();

                       string srcSelectColumns = string.Join(", ", srcsColumns.Select(c => $"[{c.columnName}]"));
                       string dstSelectColumns = string.Join(", ", dstsColumns.Select(c => $"[{c.columnName}]"));
                       var backupTableName = getTableName(backup, item);


                       var table = find.table;
                       // The keys returned by ComparerUtils.getForiegnKey are dropped before the
                       // truncate and recreated after the insert. SQL Server refuses TRUNCATE
                       // TABLE on a table that a foreign key references.
                       var foreignKeys = ComparerUtils.getForiegnKey(table, db);

                       ComparerUtils.deleteForeigKeys(table, "dbo", foreignKeys, db);

                       // Empties the table and refills it from the copy. IDENTITY_INSERT lets the
                       // saved identity values be written, so the parent ids stored in the sub
                       // tables' FK columns still point at the same rows.
                       string query = $@"TRUNCATE TABLE [{table}] ;
                                     SET IDENTITY_INSERT [{table}] ON;
                                     INSERT INTO [{table}] ( {dstSelectColumns}) SELECT {srcSelectColumns} FROM [{backupTableName}]
                                     SET IDENTITY_INSERT [{table}] OFF";
                       db.Database.ExecuteSqlCommand(query);

                       ComparerUtils.createForeigKeys(table, "dbo", foreignKeys, db);
                   }

               });

        }



        /// <summary>
        /// Deletes a parent backup. Each child's copy tables and row are removed through
        /// deleteImpl, then the parent row itself, which has no copy tables of its own. The
        /// response lists the removed child ids.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteAll(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();
                try
                {

                    var child = db.tbl_FormBackups.Where(m => m.Parent == id)
                    .ToList();

                    child.ForEach(m =>
                    {
                        deleteImpl(db, m.Id);
                    });

                    var item = db.tbl_FormBackups.FirstOrDefault(m => m.Id == id);
                    db.tbl_FormBackups.Remove(item);
                    db.SaveChanges();

                    tr.Commit();

                    return Ok(new { ids = child.Select(m => m.Id).ToList() });
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes one backup row and its copy tables in its own transaction.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Delete(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var tr = db.Database.BeginTransaction();
                try
                {
                    deleteImpl(db, id);
                    tr.Commit();

                    return Ok();
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Drops every copy table listed in the row's Model, then deletes the row; DROP TABLE IF
        /// EXISTS lets this succeed when a copy is already gone. The names are rebuilt from the
        /// row's Id and Date, so they must match what backupQuery produced.
        /// </summary>
        private void deleteImpl(DashboardAppDataEntities db, long id)
        {

            var item = db.tbl_FormBackups.FirstOrDefault(m => m.Id == id);

            if (item == null)
            {
                throw new Exception("شناسه نامعتبر");
            }
            JsonConvert.DeserializeObject<BackupModel>(item.Model)?.tables.ForEach(backup =>
            {
                var backupTableName = getTableName(backup, item);

                string dropQuery = $"DROP TABLE IF EXISTS [{backupTableName}] ;";
                db.Database.ExecuteSqlCommand(dropQuery);

            });

            db.tbl_FormBackups.Remove(item);
            db.SaveChanges();
        }

        /// <summary>
        /// Appends one entry for baseTableName to tables and, recursively, one for each grid,
        /// multi-select dropdown or file control. Controls that MapTypeToSql gives a SQL type and
        /// that are none of those three kinds become columns of the base table.
        /// </summary>
        private void addBackupTables(List<BLL.Forms.Control> controls, string baseTableName, List<BackupModelItem> tables)
        {

            var clientControls = controls.Where(c => BLL.Forms.Model.MapTypeToSql(c) != null
                                              && c.type != (int)MyFormControl.DataType.Grid
                                              && !(c.type == (int)MyFormControl.DataType.DropDown && c.dropdown.multiSelectDropdown)
                                              && c.type != (int)MyFormControl.DataType.File).ToList();






            // The filtered list goes to Tables.insertSystemControls before the id entry is added.
            // That entry maps name id to the _id column.
            Tables.insertSystemControls(clientControls);
            clientControls.Add(new BLL.Forms.Control
            {
                name = "id",
                columnName = "_id"

            });

            tables.Add(new BackupModelItem
            {
                table = baseTableName,
                list = clientControls.Select(m => new BackupModelItem.Map { name = m.name, columnName = m.columnName }).ToList()
            });



            controls.Where(c => c.type == (int)MyFormControl.DataType.Grid
                         || (c.type == (int)MyFormControl.DataType.DropDown && c.dropdown.multiSelectDropdown)
                         || c.type == (int)MyFormControl.DataType.File
                      ).ToList().ForEach(m =>
                      {
                          // Sub tables are named with a hyphen: grid Items on table Orders gives
                          // Orders-Items, and a grid nested in it gives a further suffix.
                          string subTableName = baseTableName + "-" + m.name;

                          List<BLL.Forms.Control> grid = null;

                          if (m.type == (int)MyFormControl.DataType.Grid)
                          {
                              // Grid columns come from the controls of the first entry in
                              // multiRowForm.rows.
                              grid = m.multiRowForm.rows?.FirstOrDefault();
                          }

                          if (m.type == (int)MyFormControl.DataType.File)
                          {
                              // A file control's sub table is reduced to a FileId column. A
                              // multi-select dropdown's sub table gets one column named after the
                              // control.
                              grid = new List<BLL.Forms.Control>
                              {
                                  new BLL.Forms.Control
                                  {
                                      name= "FileId",
                                      columnName="FileId"
                                  }
                              };
                          }

                          if (m.type == (int)MyFormControl.DataType.DropDown)
                          {
                              grid = new List<BLL.Forms.Control>
                              {
                                  new BLL.Forms.Control
                                  {
                                      name= m.name,
                                      columnName=m.columnName
                                  }
                              };
                          }





                          // Every sub table also gets a column pointing back to its parent, named
                          // after the parent table, so Orders-Items holds Orders-FK.
                          grid.Add(new BLL.Forms.Control
                          {
                              name = "foreignKey",
                              columnName = baseTableName + "-FK"
                          });

                          // The recursive call filters the sub table's controls again, so a grid
                          // inside a grid produces its own further table.
                          addBackupTables(grid, subTableName, tables);


                      });

        }

        /// <summary>
        /// Builds the copy table name from the source table, the backup id, and the date text with
        /// spaces and slashes turned into hyphens. For table Orders and backup 12 it starts
        /// Orders-12-, and the date part follows the current culture's ToString format.
        /// </summary>
        private object getTableName(BackupModelItem t, tbl_FormBackups item)
        {
            return $"{t.table}-{item.Id}-{item.Date.ToString().Replace(" ", "-").Replace("/", "-")}";
        }

        /// <summary>
        /// Shape of the JSON kept in tbl_FormBackups.Model: the copied tables with their column
        /// maps, plus the counts returned to clients.
        /// </summary>
        public class BackupModel
        {
            public int table_count { get; set; }
            public int row_count { get; set; }
            public List<BackupModelItem> tables { get; set; }

            public class BackupModelItem
            {

                public string table { get; set; }
                public List<Map> list { get; set; }

                /// <summary>
                /// name is the control name used to pair columns on restore; columnName is the SQL
                /// column that is read or written.
                /// </summary>
                public class Map
                {
                    public string name { get; set; }
                    public string columnName { get; set; }
                }
            }
        }


    }
}
