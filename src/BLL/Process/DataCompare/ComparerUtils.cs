/*
 * Compares a table across two SQL Server connections by reading both sides in full and matching
 * rows on the text of all their values. It then deletes and inserts rows on the destination, using
 * the transactions it is given. Foreign-key helpers read a table's constraints from
 * INFORMATION_SCHEMA, drop them and re-add them; each helper has an overload that runs on an
 * Entity Framework context's connection and current transaction. deleteObject removes single rows
 * named as table:id. No method here commits or rolls back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.Process.DataSource;

namespace BLL.Process.DataCompare
{
    /// <summary>
    /// Copies tables of the program's database to another database of the same version: rows
    /// the destination lacks are inserted, rows it has that the source lacks (or holds
    /// otherwise) are deleted, rows being told apart by their first column (the key).
    /// </summary>
    public static class ComparerUtils
    {
        /// <summary>
        /// One row of the constraint query: the constraint's name, the referencing column, and the
        /// table and column it points at. A key over several columns yields one ForeignKey per
        /// column, paired by ordinal position.
        /// </summary>
        public class ForeignKey
        {
            public string name { get; set; }
            public string column { get; set; }
            public string refTable { get; set; }
            public string refColumn { get; set; }
        }

        /// <summary>
        /// What syncTable did to one table: the destination rows it deleted, the source rows it
        /// inserted and the milliseconds taken. A table absent from both databases returns with
        /// empty lists and time 0.
        /// </summary>
        public class ResultInfo
        {
            public string table { get; set; }
            public long time { get; set; }
            public List<DataRow> delete { get; set; } = new List<DataRow>();
            public List<DataRow> insert { get; set; } = new List<DataRow>();
        }

        /// <summary>
        /// The database's version (the newest row of tbl_Version); null when it has none.
        /// </summary>
        public static string getVersion(SqlConnection conn, SqlTransaction tran)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 [version] FROM dbo.tbl_Version ORDER BY Id DESC", conn, tran))
                return cmd.ExecuteScalar() as string;
        }

        public static List<ForeignKey> getForiegnKey(string table, SqlConnection conn, SqlTransaction tran)
        {
            // Joins each foreign-key constraint on the table to the key it references. Matching
            // ORDINAL_POSITION keeps the columns of a multi-column key in step, and the table name
            // is bound as a parameter.
            var sql = @"SELECT fk.CONSTRAINT_NAME, fk.COLUMN_NAME, pk.TABLE_NAME, pk.COLUMN_NAME
                FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE fk ON fk.CONSTRAINT_NAME = rc.CONSTRAINT_NAME
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE pk ON pk.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME AND pk.ORDINAL_POSITION = fk.ORDINAL_POSITION
                WHERE fk.TABLE_NAME = @table";
            var keys = new List<ForeignKey>();
            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@table", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        keys.Add(new ForeignKey { name = r.GetString(0), column = r.GetString(1), refTable = r.GetString(2), refColumn = r.GetString(3) });
            }
            return keys;
        }

        public static void deleteForeigKeys(string table, string schema, List<ForeignKey> keys, SqlConnection conn, SqlTransaction tran)
        {
            foreach (var k in keys)
                using (var cmd = new SqlCommand("ALTER TABLE " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " DROP CONSTRAINT " + TableStore.Quote(k.name), conn, tran))
                    cmd.ExecuteNonQuery();
        }

        public static void createForeigKeys(string table, string schema, List<ForeignKey> keys, SqlConnection conn, SqlTransaction tran)
        {
            // WITH NOCHECK re-adds the constraint without validating rows already in the table.
            // The referenced table is taken to be in the same schema as the referencing one.
            foreach (var k in keys)
                using (var cmd = new SqlCommand("ALTER TABLE " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " WITH NOCHECK ADD CONSTRAINT " + TableStore.Quote(k.name)
                    + " FOREIGN KEY (" + TableStore.Quote(k.column) + ") REFERENCES " + TableStore.Quote(schema) + "." + TableStore.Quote(k.refTable) + " (" + TableStore.Quote(k.refColumn) + ")", conn, tran))
                    cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The foreign keys of a table, read on the context's connection and transaction.
        /// </summary>
        public static List<ForeignKey> getForiegnKey(string table, EDMs.DashboardAppDataEntities db)
        {
            // The context overloads run on the context's own connection, opened if needed, and
            // join its open transaction. With no transaction, the SqlTransaction is null.
            return getForiegnKey(table, Open(db), (SqlTransaction)db.Database.CurrentTransaction?.UnderlyingTransaction);
        }

        public static void deleteForeigKeys(string table, string schema, List<ForeignKey> keys, EDMs.DashboardAppDataEntities db)
        {
            deleteForeigKeys(table, schema, keys, Open(db), (SqlTransaction)db.Database.CurrentTransaction?.UnderlyingTransaction);
        }

        public static void createForeigKeys(string table, string schema, List<ForeignKey> keys, EDMs.DashboardAppDataEntities db)
        {
            createForeigKeys(table, schema, keys, Open(db), (SqlTransaction)db.Database.CurrentTransaction?.UnderlyingTransaction);
        }

        private static SqlConnection Open(EDMs.DashboardAppDataEntities db)
        {
            // The connection belongs to the context; it is opened only when not already open and
            // is never closed here.
            var conn = (SqlConnection)db.Database.Connection;
            if (conn.State != ConnectionState.Open)
                conn.Open();
            return conn;
        }

        private static DataTable Read(string schema, string table, SqlConnection conn, SqlTransaction tran)
        {
            var data = new DataTable(table);
            using (var cmd = new SqlCommand("SELECT * FROM " + TableStore.Quote(schema) + "." + TableStore.Quote(table), conn, tran) { CommandTimeout = 3600 })
            using (var r = cmd.ExecuteReader())
                data.Load(r);
            return data;
        }

        private static string RowText(DataRow r) => string.Join("\u0001", r.ItemArray.Select(v => v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>
        /// Makes the destination's table hold the source's rows. A table that neither database
        /// has holds nothing to copy.
        /// </summary>
        public static ResultInfo syncTable(string schema, string table, SqlConnection sConn, SqlConnection dConn, SqlTransaction sTrans, SqlTransaction dTrans)
        {
            var watch = Stopwatch.StartNew();
            var info = new ResultInfo { table = table };
            // Both existence checks run before any read, so a table present on only one side stops
            // the sync before anything changes.
            var inSource = TableStore.Exists(sConn, sTrans, table);
            var inDest = TableStore.Exists(dConn, dTrans, table);
            if (!inSource && !inDest)
                return info;
            if (inSource != inDest)
                throw new UserErrorException("جدول " + table + " تنها در یکی از دو پایگاه داده هست");
            var source = Read(schema, table, sConn, sTrans);
            var dest = Read(schema, table, dConn, dTrans);
            // Rows are matched on the text of every column, not on the key. A row whose key is in
            // both tables but whose other values differ therefore lands in both lists.
            var sourceRows = new HashSet<string>(source.AsEnumerable().Select(RowText));
            var destRows = new HashSet<string>(dest.AsEnumerable().Select(RowText));
            // Example: a source holding {1,a},{2,b} and a destination holding {1,a},{2,c},{3,d}
            // give delete {2,c},{3,d} and insert {2,b}.
            info.delete = dest.AsEnumerable().Where(r => !sourceRows.Contains(RowText(r))).ToList();
            info.insert = source.AsEnumerable().Where(r => !destRows.Contains(RowText(r))).ToList();
            // Deletes are keyed on the destination's first column and run before any insert. A
            // changed row's old copy (key 2 above) is therefore gone before its new copy is
            // written with the same key.
            var key = dest.Columns[0].ColumnName;
            foreach (var r in info.delete)
                using (var cmd = new SqlCommand("DELETE FROM " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " WHERE " + TableStore.Quote(key) + " = @k", dConn, dTrans))
                {
                    cmd.Parameters.AddWithValue("@k", r[0]);
                    cmd.ExecuteNonQuery();
                }
            if (info.insert.Count > 0)
            {
                var cols = source.Columns.Cast<DataColumn>().ToList();
                // A first column named exactly Id or id is taken as an identity column. SET
                // IDENTITY_INSERT is switched on around each insert so the source's key values are
                // copied rather than newly generated.
                var identity = cols[0].ColumnName == "Id" || cols[0].ColumnName == "id";
                // One parameterised statement serves every row: the columns are listed in the
                // source's order and bound by position as @c0, @c1 and so on.
                var insert = "INSERT INTO " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " (" + string.Join(", ", cols.Select(c => TableStore.Quote(c.ColumnName))) + ") VALUES ("
                    + string.Join(", ", cols.Select((c, i) => "@c" + i)) + ")";
                if (identity)
                    insert = "SET IDENTITY_INSERT " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " ON; " + insert + "; SET IDENTITY_INSERT " + TableStore.Quote(schema) + "." + TableStore.Quote(table) + " OFF";
                foreach (var r in info.insert)
                    using (var cmd = new SqlCommand(insert, dConn, dTrans))
                    {
                        for (int i = 0; i < cols.Count; i++)
                            cmd.Parameters.AddWithValue("@c" + i, r[i] ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
            }
            info.time = watch.ElapsedMilliseconds;
            return info;
        }

        /// <summary>
        /// Removes from the destination the items the model lists ("table:id").
        /// </summary>
        public static void deleteObject(SqlConnection conn, SqlTransaction tran, CompareModel model)
        {
            // A null list deletes nothing. Items run in order, so an item that fails the pattern
            // throws after earlier deletes have already run in the transaction.
            foreach (var item in model.deleteObjects ?? new List<string>())
            {
                // Each item is word characters, a colon and digits. For example, tbl_Charts:42
                // deletes the row with Id 42 from dbo.tbl_Charts.
                var m = Regex.Match(item ?? "", @"^(\w+):(\d+)$");
                if (!m.Success)
                    throw new UserErrorException("مورد «" + item + "» باید به صورت table:id باشد");
                using (var cmd = new SqlCommand("DELETE FROM dbo." + TableStore.Quote(m.Groups[1].Value) + " WHERE Id = @id", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@id", long.Parse(m.Groups[2].Value));
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
