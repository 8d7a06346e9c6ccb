/*
 * Makes and links calendar sources. Calendar builds one row per day with Gregorian and Persian
 * date parts. createDatetimeDatasource writes those rows to a new table through TableStore and
 * registers the source. createRelation joins a source's column to the calendar's Persian date, and
 * GetExistedDatasource and deleteRelatedDatasource find and remove the calendar made for a column,
 * using the FormDetail recorded at creation.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using BLL.Dashboard;
using BLL.Log;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Calendar sources (SystemType 6): one row per day from 1980 on, with its Gregorian and
    /// Persian parts, for grouping by dates.
    /// </summary>
    public static class DateTimeDatasourceHelper
    {
        /// <summary>
        /// The number of consecutive days the calendar holds, about fifty years.
        /// </summary>
        public const int Days = 18250;
        /// <summary>
        /// The calendar column that relations join on; it holds zero-padded year/month/day text.
        /// </summary>
        public const string PersianDateColumn = "Shamsi-yyyy";

        private static DataTable Calendar()
        {
            var tb = new DataTable();
            tb.Columns.Add("Miladi", typeof(DateTime));
            tb.Columns.Add("MiladiString", typeof(string));
            tb.Columns.Add("Shamsi-yyyy", typeof(string));
            tb.Columns.Add("Shamsi-yy", typeof(string));
            tb.Columns.Add("ShamsiYear", typeof(string));
            tb.Columns.Add("ShamsiMonth", typeof(int));
            tb.Columns.Add("ShamsiMonthName", typeof(string));
            tb.Columns.Add("ShamsiDayOfMonth", typeof(int));
            tb.Columns.Add("ShamsiDayOfWeek", typeof(int));
            tb.Columns.Add("ShamsiDayOfYear", typeof(int));
            tb.Columns.Add("ShamsiWeekOfYear", typeof(int));
            tb.Columns.Add("ShamsiSeason", typeof(int));
            tb.Columns.Add("ShamsiSeasonName", typeof(string));
            var pc = new PersianCalendar();
            // Rows start on the first day of 1980 and advance one day each.
            var dt = new DateTime(1980, 1, 1);
            for (int i = 0; i < Days; i++, dt = dt.AddDays(1))
            {
                var month = pc.GetMonth(dt);
                // For Persian year 1399, month 1, day 1, the two text columns read 1399/01/01 and
                // 99/01/01, the second using the year minus 1300. Seasons run 1 to 4 by month,
                // with months 1–3 giving 1. Day of week is the DayOfWeek value as an int, Sunday
                // being 0, and weeks start on Saturday, with the first week needing four days.
                tb.Rows.Add(dt, dt.ToString("MM/dd/yy", CultureInfo.InvariantCulture),
                    string.Format("{0:0000}/{1:00}/{2:00}", pc.GetYear(dt), month, pc.GetDayOfMonth(dt)),
                    string.Format("{0:00}/{1:00}/{2:00}", pc.GetYear(dt) - 1300, month, pc.GetDayOfMonth(dt)),
                    pc.GetYear(dt).ToString(), month, CommonUtils.GetMonthPersianName(month), pc.GetDayOfMonth(dt),
                    (int)pc.GetDayOfWeek(dt), pc.GetDayOfYear(dt), pc.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Saturday),
                    month <= 3 ? 1 : month <= 6 ? 2 : month <= 9 ? 3 : 4,
                    month <= 3 ? "بهار" : month <= 6 ? "تابستان" : month <= 9 ? "پاییز" : "زمستان");
            }
            return tb;
        }

        /// <summary>
        /// Makes (id 0) or renames (id of an existing calendar source) a calendar source; made
        /// for a column, it records the column in FormDetail.
        /// </summary>
        public static tbl_DataSources createDatetimeDatasource(DashboardAppDataEntities db, string name, int pId, int type, int id, bool forColumn,
            LogManager.RouteInfo routeInfo, string username, DateTimeColumn column)
        {
            // Throws when the user lacks the add permission, before anything is read or written.
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceAdd, username, routeInfo);
            // A positive id only renames and retypes the existing calendar, and its table is not
            // rebuilt; an id of another kind of source, or of no source, is a user error.
            if (id > 0)
            {
                var existing = db.tbl_DataSources.Find(id);
                if (existing == null || existing.SystemType != (int)DataSourceType.DateTime)
                    throw new UserErrorException("Wrong id");
                existing.Name = name;
                existing.ModelType = type;
                // The sign is recomputed after the changed fields are set and before saving.
                existing.Sign = Integrity.Instance.CalcSign(existing);
                db.SaveChanges();
                OlapHelper.AddTableWithProcess(db, existing, routeInfo);
                return existing;
            }
            // The table name gets a random suffix. Type is SqlServer while SystemType is DateTime,
            // which is how GetExistedDatasource recognizes calendars; a pId of 0 means no package.
            var ds = new tbl_DataSources
            {
                CreateDate = DateTime.Now,
                Name = name,
                AutoReresh = int.MaxValue,
                Owner = Users.getUserByUsername(username)?.Id,
                TableName = "dsc_TimeDatasource_" + CommonUtils.RandomString(10, true, true, false),
                Type = (int)DataSourceType.SqlServer,
                SystemType = (int)DataSourceType.DateTime,
                ModelType = type,
                PackageId = pId == 0 ? (int?)null : pId,
                UniqueId = CommonUtils.RandomString(32, true, true, false),
                FormDetail = column == null ? null : JsonConvert.SerializeObject(column)
            };
            var data = Calendar();
            using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
            {
                conn.Open();
                // Create, Insert and SchemaXml share one transaction, so a failure leaves no
                // half-filled table; the source row is added only after the commit.
                using (var tran = conn.BeginTransaction())
                {
                    TableStore.Create(conn, tran, ds.TableName, data);
                    TableStore.Insert(conn, tran, ds.TableName, data);
                    ds.Schema = TableStore.SchemaXml(conn, tran, ds.TableName);
                    tran.Commit();
                }
            }
            ds.LastRefresh = DateTime.Now;
            // The sign is computed once Schema and LastRefresh are set.
            ds.Sign = Integrity.Instance.CalcSign(ds);
            db.tbl_DataSources.Add(ds);
            db.SaveChanges();
            // Granted after SaveChanges, which gives the new source its Id.
            Permissions.GrantCreator(username, (int)ds.Id, (int)ObjectType.DataSource);
            OlapHelper.AddTableWithProcess(db, ds, routeInfo);
            return ds;
        }

        /// <summary>
        /// Relates the column to the calendar source's Persian date (a left join keeps the
        /// column's rows with no day when showAllLeft, a right join the days with no row when
        /// showAllRight).
        /// </summary>
        public static void createRelation(DashboardAppDataEntities db, int id, DateTimeColumn model, tbl_DataSources calendar, tbl_DataSources ds, string timeColumn)
        {
            // The meta row is saved first so its Id can be set on the relation.
            var meta = new tbl_DatasourceInterRelationMeta { Name = ds.Name + " | " + model.column, Data = JsonConvert.SerializeObject(model) };
            db.tbl_DatasourceInterRelationMeta.Add(meta);
            db.SaveChanges();
            // The source's column is the left side and the calendar's Persian date, written as an
            // [idN].[column] formula, is the right side. Both show flags together give FULL JOIN.
            db.tbl_DatasourceInterRelation.Add(new tbl_DatasourceInterRelation
            {
                DatasourceInterRelationMetaId = meta.Id,
                LeftDatasourceId = id,
                LeftColumnName = model.column,
                RightDatasourceId = (int)calendar.Id,
                RightColumnName = "[id" + calendar.Id + "].[" + PersianDateColumn + "]",
                Operand = "=",
                JoinType = model.showAllLeft && model.showAllRight ? "FULL JOIN" : model.showAllLeft ? "LEFT JOIN" : model.showAllRight ? "RIGHT JOIN" : "INNER JOIN",
                Cardinality = 1,
                Direction = 1,
                IsActive = true
            });
            db.SaveChanges();
            // Rebuilds the shared relation graph through the same context, so the new relation is
            // reachable at once.
            DatasourceColumnsInterRelation.GetInstance().CalculateRules(db);
        }

        /// <summary>
        /// The calendar source made for a column of a source.
        /// </summary>
        public static tbl_DataSources GetExistedDatasource(DashboardAppDataEntities db, int id, string column)
        {
            // Calendar sources with a FormDetail are loaded and deserialized in memory, and the
            // first whose recorded source id and column both match is returned; when none matches,
            // a user error is raised.
            return db.tbl_DataSources.Where(m => m.SystemType == (int)DataSourceType.DateTime && m.FormDetail != null).ToList()
                .FirstOrDefault(m => { var c = JsonConvert.DeserializeObject<DateTimeColumn>(m.FormDetail); return c.datasource == id && c.column == column; })
                ?? throw new UserErrorException("برای این ستون منبع داده زمان ساخته نشده است");
        }

        /// <summary>
        /// Removes the calendar source made for a column, with its relation.
        /// </summary>
        public static void deleteRelatedDatasource(DashboardAppDataEntities db, string column, int id, LogManager.RouteInfo routeInfo)
        {
            var calendar = GetExistedDatasource(db, id, column);
            // Removes the calendar through DataSources.DeleteDataSource as the route's user.
            DataSources.DeleteDataSource((int)calendar.Id, routeInfo?.username, false, routeInfo);
        }
    }
}
