using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BLL.ApplicationLicense;
using BLL.Log;
using EDMs;
using Microsoft.AnalysisServices.Tabular;

namespace BLL.Process.OLAP
{
    /// <summary>
    /// Keeps the analytical model (a tabular model over the sources' tables) in step with the
    /// sources of that model (ModelType analytical); a source of the report model is left alone.
    /// The model is the licence's Dax module: without it these steps are refused (checkModule).
    /// </summary>
    public static class OlapHelper
    {
        private static bool InModel(tbl_DataSources ds) => ds?.ModelType == (int)EnumData.ModelType.analytical;

        private static bool InModel(DashboardAppDataEntities db, tbl_DatasourceInterRelation relation) => relation != null
            && InModel(db.tbl_DataSources.Find((long)relation.LeftDatasourceId)) && InModel(db.tbl_DataSources.Find((long)relation.RightDatasourceId));

        /// <summary>
        /// Adds (or updates) the source's table in the analytical model and processes it.
        /// </summary>
        public static void AddTableWithProcess(DashboardAppDataEntities db, tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            if (!InModel(ds))
                return;
            checkModule();
            using (var server = new Server())
            {
                var database = getDatabase(server, db);
                DeleteRelationsWithoutProcess(db, database, ds.Id);
                var old = database.Model.Tables.Find(ds.TableName);
                if (old != null)
                    database.Model.Tables.Remove(old);
                AddModelTable(db, database, ds);
                DeleteAndAddRelations(db, database, ds.Id);
                database.Model.Tables[ds.TableName].RequestRefresh(RefreshType.Full);
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                LogManager.Instance.Log(routeInfo, "Olap", "AddTableWithProcess", "Ok", ds.Name, ds.TableName);
            }
        }

        public static void AddTableWithProcess(tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
                AddTableWithProcess(db, ds, routeInfo);
        }

        /// <summary>
        /// Removes the partition of one fetched interval of the source from the model (a table
        /// left with none gets the partition of its whole table).
        /// </summary>
        public static void DeletePartition(tbl_DataSources ds, LogManager.RouteInfo routeInfo, int intervalId)
        {
            if (!InModel(ds))
                return;
            checkModule();
            using (var db = new DashboardAppDataEntities())
            using (var server = new Server())
            {
                var database = getDatabase(server, db);
                var table = database.Model.Tables.Find(ds.TableName);
                var partition = table?.Partitions.Find(NewPartition(database, ds, intervalId).Name);
                if (partition == null)
                    return;
                table.Partitions.Remove(partition);
                if (table.Partitions.Count == 0)
                    table.Partitions.Add(NewPartition(database, ds, null));
                table.RequestRefresh(RefreshType.Automatic);
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                LogManager.Instance.Log(routeInfo, "Olap", "DeletePartition", "Ok", ds.Name, partition.Name);
            }
        }

        /// <summary>
        /// Processes the sources' tables of the model again (a table not yet in the model is added).
        /// </summary>
        public static void RequestRefresh(DashboardAppDataEntities db, List<tbl_DataSources> sources, LogManager.RouteInfo routeInfo)
        {
            var inModel = sources.Where(InModel).ToList();
            if (inModel.Count == 0)
                return;
            checkModule();
            using (var server = new Server())
            {
                var database = getDatabase(server, db);
                foreach (var ds in inModel)
                {
                    var table = database.Model.Tables.Find(ds.TableName);
                    if (table == null)
                    {
                        AddModelTable(db, database, ds);
                        DeleteAndAddRelations(db, database, ds.Id);
                        table = database.Model.Tables[ds.TableName];
                    }
                    else
                        SetPartitions(db, database, table, ds);
                    table.RequestRefresh(RefreshType.Full);
                }
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                LogManager.Instance.Log(routeInfo, "Olap", "RequestRefresh", "Ok", string.Join(", ", inModel.ConvertAll(m => m.Name)));
            }
        }

        /// <summary>
        /// Adds a relation between two sources of the model to the model.
        /// </summary>
        public static void AddRelationWithProcess(tbl_DatasourceInterRelation relation)
        {
            using (var db = new DashboardAppDataEntities())
            {
                if (!InModel(db, relation))
                    return;
                checkModule();
                using (var server = new Server())
                {
                    var database = getDatabase(server, db);
                    AddRelation(db, database, relation);
                    database.Model.RequestRefresh(RefreshType.Calculate);
                    database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    LogManager.Instance.Log((LogManager.RouteInfo)null, "Olap", "AddRelationWithProcess", "Ok", RelationName(relation), relation.LeftColumnName + " " + relation.RightColumnName);
                }
            }
        }

        /// <summary>
        /// Removes a relation between two sources of the model from the model.
        /// </summary>
        public static void DeleteRelationWithProcess(tbl_DatasourceInterRelation relation)
        {
            using (var db = new DashboardAppDataEntities())
            {
                if (!InModel(db, relation))
                    return;
                checkModule();
                using (var server = new Server())
                {
                    var database = getDatabase(server, db);
                    var relationship = database.Model.Relationships.Find(RelationName(relation));
                    if (relationship == null)
                        return;
                    database.Model.Relationships.Remove(relationship);
                    database.Model.RequestRefresh(RefreshType.Calculate);
                    database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    LogManager.Instance.Log((LogManager.RouteInfo)null, "Olap", "DeleteRelationWithProcess", "Ok", relationship.Name, relation.LeftColumnName + " " + relation.RightColumnName);
                }
            }
        }

        /// <summary>
        /// A database error's message with the sources' table names ([dsc_...]) left out.
        /// </summary>
        public static string replaceErrorDatasource(string message)
        {
            return Regex.Replace(message ?? "", @"\[?dbo\]?\.\[?dsc_[A-Za-z0-9]+\]?|\[?dsc_[A-Za-z0-9]+\]?", "«منبع داده»");
        }

        /// <summary>
        /// The language of a calculated column's formula (tbl_OlapCalculatedColumn.FormulaType):
        /// SQL on the source's table, or DAX in the analytical model.
        /// </summary>
        public enum ColumnType
        {
            sql = CalculateColumnHelper.FormulaType.Datasource,
            dax = CalculateColumnHelper.FormulaType.ColOrMes
        }

        /// <summary>
        /// A calculated column or a measure (tbl_OlapCalculatedColumn.ColumnType).
        /// </summary>
        public enum columnTypeEnum
        {
            column = 0,
            measure = 1
        }

        /// <summary>
        /// A calculated column, measure or table asked for (id 0 a new one).
        /// </summary>
        public class AddColumnModel
        {
            public int id { get; set; }
            public int datasourceId { get; set; }
            public string name { get; set; }
            public string formula { get; set; }
            public bool isMeasure { get; set; }
        }

        /// <summary>
        /// Throws unless the licence grants the analytical model (the Dax module).
        /// </summary>
        public static void checkModule()
        {
            var licence = ClientLicenseManager.GetInstance(false);
            if (!(licence.Valid && licence.License.Dax))
                throw new UserErrorException("ماژول استفاده از مدل داده‌ای برای شما فعال نیست.");
        }

        /// <summary>
        /// Connects to the analytical model's server (appSettings olapConnectionString) and
        /// returns its database (the connection string's Catalog), made when missing, with the
        /// program's database as the data source its tables read.
        /// </summary>
        public static Database getDatabase(Server server, DashboardAppDataEntities db)
        {
            var connectionString = ConfigurationManager.AppSettings["olapConnectionString"];
            if (string.IsNullOrEmpty(connectionString))
                throw new UserErrorException("مدل تحلیلی تعریف نشده است");
            server.Connect(connectionString);
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var name = (builder.ContainsKey("Catalog") ? builder["Catalog"] : builder.ContainsKey("Initial Catalog") ? builder["Initial Catalog"] : null)?.ToString() ?? "DashboardModel";
            var database = server.Databases.Find(name);
            if (database == null)
            {
                database = new Database { Name = name, ID = name, CompatibilityLevel = 1200, Model = new Model { Name = name }, Server = server };
                server.Databases.Add(database);
            }
            if (!database.Model.DataSources.Contains(ModelDataSource))
                database.Model.DataSources.Add(new ProviderDataSource { Name = ModelDataSource, ConnectionString = db.Database.Connection.ConnectionString });
            return database;
        }

        private const string ModelDataSource = "DashboardAppData";

        /// <summary>
        /// Builds the analytical model again from the sources: a table for each source of the
        /// analytical model (its rows read from its table in the program's database, its
        /// calculated columns and measures), the relations between them, the calculated tables;
        /// then processes it all.
        /// </summary>
        public static void RebuildModel(LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            using (var server = new Server())
            {
                var database = getDatabase(server, db);
                database.Model.Relationships.Clear();
                database.Model.Tables.Clear();
                var sources = db.tbl_DataSources.Where(m => m.ModelType == (int)EnumData.ModelType.analytical).ToList();
                foreach (var ds in sources)
                    AddModelTable(db, database, ds);
                foreach (var ds in sources)
                    DeleteAndAddRelations(db, database, (int)ds.Id);
                foreach (var table in db.tbl_OlapCalculatedTables.ToList())
                    AddCalculatedTable(db, database, table);
                database.Model.RequestRefresh(RefreshType.Full);
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                LogManager.Instance.Log(routeInfo, "Olap", "Rebuild", "Ok", database.Name, sources.Count + " tables");
            }
        }

        private static void AddModelTable(DashboardAppDataEntities db, Database database, tbl_DataSources ds)
        {
            var table = new Table { Name = ds.TableName };
            SetPartitions(db, database, table, ds);
            foreach (var column in DataProvider.TableForm.DatasourceColumns.Instance.Get(ds.Id))
                table.Columns.Add(new DataColumn { Name = column, SourceColumn = column });
            foreach (var calculated in db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == ds.Id && m.FormulaType == (int)ColumnType.dax).ToList())
            {
                var expression = DataProvider.DaxUtils.replaceToDaxFormat(calculated.Formula, db);
                if (calculated.ColumnType == (int)columnTypeEnum.measure)
                    table.Measures.Add(new Measure { Name = calculated.Name, Expression = expression });
                else
                    table.Columns.Add(new CalculatedColumn { Name = calculated.Name, Expression = expression });
            }
            database.Model.Tables.Add(table);
        }

        /// <summary>
        /// Gives the source's table its partitions: one per fetched interval when its table is
        /// kept by intervals (its _IntervalId column), else one of the whole table; drops the others.
        /// </summary>
        private static void SetPartitions(DashboardAppDataEntities db, Database database, Table table, tbl_DataSources ds)
        {
            var id = (int)ds.Id;
            var partitions = !DataProvider.TableForm.DatasourceColumns.Instance.Get(ds.Id).Contains(DataSource.Helper.IntervalColumn) ? new List<Partition>()
                : db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id).Select(m => m.Id).ToList().ConvertAll(m => NewPartition(database, ds, m));
            if (partitions.Count == 0)
                partitions.Add(NewPartition(database, ds, null));
            foreach (var partition in table.Partitions.Where(m => !partitions.Any(p => p.Name == m.Name)).ToList())
                table.Partitions.Remove(partition);
            foreach (var partition in partitions.Where(m => !table.Partitions.Contains(m.Name)))
                table.Partitions.Add(partition);
        }

        /// <summary>
        /// A partition reading the source's table in the program's database, or its rows of one interval.
        /// </summary>
        private static Partition NewPartition(Database database, tbl_DataSources ds, int? intervalId)
        {
            var query = "SELECT * FROM [" + DataSource.Helper.schema + "].[" + ds.TableName + "]";
            return new Partition
            {
                Name = intervalId == null ? ds.TableName : ds.TableName + "_" + intervalId,
                Source = new QueryPartitionSource
                {
                    DataSource = database.Model.DataSources[ModelDataSource],
                    Query = intervalId == null ? query : query + " WHERE [" + DataSource.Helper.IntervalColumn + "] = " + intervalId
                }
            };
        }

        private static void AddCalculatedTable(DashboardAppDataEntities db, Database database, tbl_OlapCalculatedTables calculated)
        {
            var name = calculated.Id + "_" + calculated.Name;
            var found = database.Model.Tables.Find(name);
            if (found != null)
                database.Model.Tables.Remove(found);
            var table = new Table { Name = name };
            table.Partitions.Add(new Partition { Name = name, Source = new CalculatedPartitionSource { Expression = DataProvider.DaxUtils.replaceToDaxFormat(calculated.Formula, db) } });
            database.Model.Tables.Add(table);
        }

        /// <summary>
        /// Takes out of the model the relationships of the source's table (nothing processed).
        /// </summary>
        public static void DeleteRelationsWithoutProcess(DashboardAppDataEntities db, Database database, long datasourceId)
        {
            var tableName = db.tbl_DataSources.Find(datasourceId)?.TableName;
            var table = tableName == null ? null : database.Model.Tables.Find(tableName);
            if (table == null)
                return;
            foreach (var relationship in database.Model.Relationships.OfType<SingleColumnRelationship>()
                .Where(m => table.Columns.Contains(m.FromColumn) || table.Columns.Contains(m.ToColumn)).ToList())
                database.Model.Relationships.Remove(relationship);
        }

        /// <summary>
        /// Puts in the model again the relations (tbl_DatasourceInterRelation) of the source with
        /// the other sources of the model.
        /// </summary>
        public static void DeleteAndAddRelations(DashboardAppDataEntities db, Database database, long datasourceId)
        {
            DeleteRelationsWithoutProcess(db, database, datasourceId);
            var id = (int)datasourceId;
            foreach (var relation in db.tbl_DatasourceInterRelation.Where(m => m.IsActive && (m.LeftDatasourceId == id || m.RightDatasourceId == id)).ToList())
                AddRelation(db, database, relation);
        }

        private static string RelationName(tbl_DatasourceInterRelation relation) => "relation_" + relation.Id;

        /// <summary>
        /// Puts a relation in the model as a relationship of the two columns its sides name
        /// ([id{n}].[column]) when both tables have them.
        /// </summary>
        private static void AddRelation(DashboardAppDataEntities db, Database database, tbl_DatasourceInterRelation relation)
        {
            Column Find(int datasourceId, string side) => database.Model.Tables.Find(db.tbl_DataSources.Find((long)datasourceId)?.TableName ?? "")
                ?.Columns.Find(Regex.Match(side ?? "", @"^\[id\d+\]\.\[([^\]]*)\]$").Groups[1].Value);
            var from = Find(relation.LeftDatasourceId, relation.LeftColumnName);
            var to = Find(relation.RightDatasourceId, relation.RightColumnName);
            if (from != null && to != null && !database.Model.Relationships.Contains(RelationName(relation)))
                database.Model.Relationships.Add(new SingleColumnRelationship { Name = RelationName(relation), FromColumn = from, ToColumn = to, IsActive = relation.IsActive });
        }

        /// <summary>
        /// Adds (id 0) or changes a calculated table of the analytical model (a DAX table
        /// expression, kept in tbl_OlapCalculatedTables for the source) and processes it;
        /// returns it with the error the model reports for it.
        /// </summary>
        public static object addCalculatedTableImpl(AddColumnModel model, string username)
        {
            checkModule();
            if (string.IsNullOrWhiteSpace(model?.name) || string.IsNullOrWhiteSpace(model.formula))
                throw new UserErrorException("نام و فرمول جدول را وارد کنید");
            using (var db = new DashboardAppDataEntities())
            using (var server = new Server())
            {
                var database = getDatabase(server, db);
                var table = model.id == 0 ? db.tbl_OlapCalculatedTables.Add(new tbl_OlapCalculatedTables { DatasourceId = model.datasourceId })
                    : db.tbl_OlapCalculatedTables.Find(model.id) ?? throw new UserErrorException("شناسه نامعتبر است");
                var old = database.Model.Tables.Find(table.Id + "_" + table.Name);
                if (old != null)
                    database.Model.Tables.Remove(old);
                table.Name = model.name;
                table.Formula = model.formula;
                db.SaveChanges();
                AddCalculatedTable(db, database, table);
                var added = database.Model.Tables[table.Id + "_" + table.Name];
                added.RequestRefresh(RefreshType.Full);
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                LogManager.Instance.Log(username, null, null, "Olap", "AddTable", "Ok", table.Name, table.Formula);
                return new { id = table.Id, name = table.Name, formula = table.Formula, messageError = added.Partitions.FirstOrDefault()?.ErrorMessage };
            }
        }
    }
}
