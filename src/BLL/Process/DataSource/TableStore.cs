/*
 * Builds and fills the SQL Server tables that hold a source's rows, and reads back their column
 * description. Names pass through Quote and Full. Create turns each DataColumn's .NET type into a
 * column type with SqlType. Insert sends the rows in batched, parameterized INSERTs, and Parameter
 * types each value with the same mapping SqlType uses. SchemaXml records the finished table's
 * reader schema as XML, and Columns reads the column names back from that text. Every call runs on
 * the caller's connection and transaction, so a caller can make a Create, Insert and SchemaXml
 * sequence one unit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// The tables of data sources in the program's own database (schema Helper.schema): made from
    /// the rows read from a source, filled with parameterized inserts, and described by the
    /// schema table that tbl_DataSources.Schema keeps.
    /// </summary>
    internal static class TableStore
    {
        /// <summary>
        /// Upper bound on the parameters one INSERT may carry; Insert divides it by the column
        /// count to size its batches.
        /// </summary>
        private const int MaxParameters = 2000;
        /// <summary>
        /// Upper bound on the rows in one INSERT VALUES list, applied even when few columns would
        /// allow more.
        /// </summary>
        private const int MaxRowsPerInsert = 1000;

        /// <summary>
        /// Brackets a name and doubles any closing bracket in it, so "a]b" becomes "[a]]b]"; null
        /// becomes "[]".
        /// </summary>
        public static string Quote(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Prefixes the bracketed table name with Helper.schema, which is inserted as it is,
        /// without quoting.
        /// </summary>
        public static string Full(string table)
        {
            return Helper.schema + "." + Quote(table);
        }

        /// <summary>
        /// The SQL Server type a column of the given .NET type is kept as.
        /// </summary>
        public static string SqlType(DataColumn column)
        {
            // Unsigned and narrow integers widen to a type that holds them; any type not listed
            // here, string included, falls through to text.
            var t = column.DataType;
            if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort)) return "int";
            if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong)) return "bigint";
            if (t == typeof(decimal)) return "decimal(38, 10)";
            if (t == typeof(double) || t == typeof(float)) return "float";
            if (t == typeof(bool)) return "bit";
            if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return "datetime";
            if (t == typeof(Guid)) return "uniqueidentifier";
            if (t == typeof(byte[])) return "varbinary(max)";
            // A DataColumn's MaxLength is -1 unless set, so unsized columns, such as every string
            // column of the calendar table, become nvarchar(max); a set length of up to 4000 is
            // kept, e.g. 50 gives nvarchar(50).
            return column.MaxLength > 0 && column.MaxLength <= 4000 ? "nvarchar(" + column.MaxLength + ")" : "nvarchar(max)";
        }

        public static bool Exists(SqlConnection conn, SqlTransaction tran, string table)
        {
            // Matches the table name in any schema; the name is passed as a parameter, not spliced
            // into the text.
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name", conn, tran))
            {
                cmd.Parameters.AddWithValue("@name", table);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static bool HasColumn(SqlConnection conn, SqlTransaction tran, string table, string column)
        {
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @name AND COLUMN_NAME = @column", conn, tran))
            {
                cmd.Parameters.AddWithValue("@name", table);
                cmd.Parameters.AddWithValue("@column", column);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static void Drop(SqlConnection conn, SqlTransaction tran, string table)
        {
            if (Exists(conn, tran, table))
                Execute(conn, tran, "DROP TABLE " + Full(table));
        }

        public static void Create(SqlConnection conn, SqlTransaction tran, string table, DataTable data)
        {
            // Every column is created nullable, because Insert writes DBNull for missing values.
            var cols = data.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName) + " " + SqlType(c) + " NULL");
            Execute(conn, tran, "CREATE TABLE " + Full(table) + " (" + string.Join(", ", cols) + ")");
        }

        public static void Execute(SqlConnection conn, SqlTransaction tran, string sql, int timeout = 600)
        {
            using (var cmd = new SqlCommand(sql, conn, tran) { CommandTimeout = timeout })
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts the rows, many to one statement, their values as parameters.
        /// </summary>
        public static int Insert(SqlConnection conn, SqlTransaction tran, string table, DataTable data)
        {
            var columns = data.Columns.Cast<DataColumn>().ToList();
            // With no columns or no rows, nothing is sent and 0 is returned.
            if (columns.Count == 0 || data.Rows.Count == 0)
                return 0;
            // Rows per statement are the parameter cap divided by the column count, capped at
            // MaxRowsPerInsert and at least 1. The 13-column calendar table gets 2000 / 13 = 153,
            // so its 18250 rows go in 120 statements; a 1-column table gets 2000, capped to 1000.
            var perInsert = Math.Max(1, Math.Min(MaxRowsPerInsert, MaxParameters / columns.Count));
            var head = "INSERT INTO " + Full(table) + " (" + string.Join(", ", columns.Select(c => Quote(c.ColumnName))) + ") VALUES ";
            for (int start = 0; start < data.Rows.Count; start += perInsert)
            {
                using (var cmd = new SqlCommand { Connection = conn, Transaction = tran, CommandTimeout = 600 })
                {
                    var values = new List<string>();
                    for (int r = start; r < Math.Min(start + perInsert, data.Rows.Count); r++)
                    {
                        var names = new List<string>();
                        for (int c = 0; c < columns.Count; c++)
                        {
                            // Names restart with each statement as @p{row within batch}_{column},
                            // e.g. @p0_2 for the batch's first row, third column.
                            var name = "@p" + (r - start) + "_" + c;
                            names.Add(name);
                            cmd.Parameters.Add(Parameter(name, columns[c], data.Rows[r][c]));
                        }
                        values.Add("(" + string.Join(", ", names) + ")");
                    }
                    cmd.CommandText = head + string.Join(", ", values);
                    cmd.ExecuteNonQuery();
                }
            }
            // Returns the DataTable's row count, not a count reported by the server.
            return data.Rows.Count;
        }

        /// <summary>
        /// Maps the column's .NET type to a SqlDbType in step with SqlType, so each value binds as
        /// the type its column was created with.
        /// </summary>
        private static SqlParameter Parameter(string name, DataColumn column, object value)
        {
            var t = column.DataType;
            // A null value is bound as DBNull.
            var p = new SqlParameter(name, value ?? DBNull.Value);
            // A DateTimeOffset keeps only its DateTime part, so its offset is dropped; any type
            // not listed is sent as its Convert.ToString text.
            if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort)) p.SqlDbType = SqlDbType.Int;
            else if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong)) p.SqlDbType = SqlDbType.BigInt;
            else if (t == typeof(decimal)) { p.SqlDbType = SqlDbType.Decimal; p.Precision = 38; p.Scale = 10; }
            else if (t == typeof(double) || t == typeof(float)) p.SqlDbType = SqlDbType.Float;
            else if (t == typeof(bool)) p.SqlDbType = SqlDbType.Bit;
            else if (t == typeof(DateTime)) p.SqlDbType = SqlDbType.DateTime;
            else if (t == typeof(DateTimeOffset)) { p.SqlDbType = SqlDbType.DateTime; p.Value = value is DateTimeOffset o ? (object)o.DateTime : DBNull.Value; }
            else if (t == typeof(Guid)) p.SqlDbType = SqlDbType.UniqueIdentifier;
            else if (t == typeof(byte[])) p.SqlDbType = SqlDbType.VarBinary;
            else { p.SqlDbType = SqlDbType.NVarChar; p.Value = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToString(value); }
            return p;
        }

        /// <summary>
        /// The schema table (SqlDataReader.GetSchemaTable) of a table or view of the program's
        /// database, written as XML.
        /// </summary>
        public static string SchemaXml(SqlConnection conn, SqlTransaction tran, string table)
        {
            // TOP 0 returns no rows, only the result's column metadata, which GetSchemaTable
            // exposes.
            using (var cmd = new SqlCommand("SELECT TOP 0 * FROM " + Full(table), conn, tran))
            using (var reader = cmd.ExecuteReader())
            {
                var schema = reader.GetSchemaTable();
                // Naming the table SchemaTable lets Columns find it in the XML by that name.
                schema.TableName = "SchemaTable";
                var sw = new StringWriter();
                schema.WriteXml(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// The column names kept in a schema text.
        /// </summary>
        public static List<string> Columns(string schemaXml)
        {
            // Null or empty text gives an empty list, as does XML that holds no SchemaTable table.
            if (string.IsNullOrEmpty(schemaXml))
                return new List<string>();
            var ds = new DataSet();
            ds.ReadXml(new StringReader(schemaXml));
            var t = ds.Tables["SchemaTable"];
            // Rows without a ColumnName are skipped; the others keep the schema's row order, which
            // is column order.
            return t == null ? new List<string>() : t.AsEnumerable().Where(r => !r.IsNull("ColumnName")).Select(r => r["ColumnName"].ToString()).ToList();
        }
    }
}
