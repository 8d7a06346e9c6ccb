/*
 * Reads an uploaded CSV file or workbook sheet once into a cached typed DataTable. The column
 * types are inferred from the text, and the table can be reported as a schema table or written to
 * a table in the program's database. Data() builds the rows on first use, and the later calls
 * reuse them. CreateTableAndSaveData runs one transaction: it creates the table, replaces it or
 * appends to it, stamps the rows through Stamp and inserts them. Only after the commit does it log
 * the upload. When history is kept, the four HistoryColumns always follow the file's own columns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.DataSource;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// An uploaded file (type "XLS": a sheet of an .xls/.xlsx workbook; "CSV": a text file) read
    /// as a file source's rows: its first row names the columns; a column whose values are all
    /// whole numbers is kept as bigint, all numbers as decimal, else as text. A source that keeps
    /// history adds each upload's rows after the earlier ones, with four columns more: the
    /// upload's number, the uploading user, the time and the file's name.
    /// </summary>
    public class FileSchema
    {
        /// <summary>
        /// These names are skipped when a file's columns are compared with an existing table's.
        /// _UploadVersion is what decides whether an existing table is appended to.
        /// </summary>
        public static readonly string[] HistoryColumns = { "_UploadVersion", "_UserId", "_UploadDate", "_FileName" };

        private readonly string path;
        private readonly string type;
        private readonly string fileName;
        private readonly string sheetName;
        private readonly int userId;
        private readonly bool keepHistory;
        /// <summary>
        /// This cache is filled on the first call to Data(). Stamp later writes the history values
        /// into these same rows in place.
        /// </summary>
        private DataTable data;

        public FileSchema(object filePath, object type, string fileName, string sheetName, bool hasHeader, int userId, bool keepHistory, string aceProvider)
        {
            path = filePath?.ToString();
            // Upper-casing lets "csv" select the CSV reader. Any other value, including a null
            // type that becomes "", is read as a workbook sheet.
            this.type = (type?.ToString() ?? "").ToUpperInvariant();
            // With no name given, the name stored in _FileName and written to the log is the file
            // name taken from the path.
            this.fileName = string.IsNullOrEmpty(fileName) ? Path.GetFileName(path) : fileName;
            this.sheetName = sheetName;
            this.userId = userId;
            this.keepHistory = keepHistory;
        }

        /// <summary>
        /// This overload leaves fileName null, so the name is taken from the path.
        /// </summary>
        public FileSchema(object filePath, object type, string sheetName, bool hasHeader, int userId, bool keepHistory, string aceProvider)
            : this(filePath, type, null, sheetName, hasHeader, userId, keepHistory, aceProvider)
        {
        }

        /// <summary>
        /// Builds the typed table in three passes. First the text is read, then one type is chosen
        /// per column, then every value is converted; history columns are appended at the end when
        /// history is kept.
        /// </summary>
        private DataTable Data()
        {
            if (data != null)
                return data;
            // Throws UserErrorException when no path was given or no file exists at that path.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new UserErrorException("ابتدا باید فایل را آپلود نمایید");
            DataTable text;
            if (type == "CSV")
            {
                var lines = DataSources.GetListOfCsvString(File.ReadAllText(path));
                text = new DataTable();
                // Every cell of the first CSV row becomes a column in position order; an empty
                // file gives no columns.
                foreach (var (h, i) in (lines.FirstOrDefault() ?? new System.Collections.Generic.List<string>()).Select((h, i) => (h, i)))
                    ExcelFile.AddColumn(text, h, i);
                // Rows whose cells are all empty are skipped. Short rows are padded, and both
                // missing and empty cells become DBNull.
                foreach (var l in lines.Skip(1).Where(l => l.Any(v => !string.IsNullOrEmpty(v))))
                    text.Rows.Add(Enumerable.Range(0, text.Columns.Count).Select(i => i < l.Count && l[i] != "" ? (object)l[i] : DBNull.Value).ToArray());
            }
            else
                text = ExcelFile.ReadSheet(path, sheetName, 0);
            data = new DataTable();
            foreach (DataColumn c in text.Columns)
            {
                // Only non-null cells are considered when choosing a type, and a column with none
                // of them stays text.
                var values = text.AsEnumerable().Where(r => !r.IsNull(c)).Select(r => (string)r[c]).ToList();
                // A column becomes long only if every value parses as an integer, for example "1"
                // and "42". With "1" and "2.5" it becomes decimal, and "1e3" fails the integer
                // test but passes as decimal 1000. A single non-number, or a column of only empty
                // cells, keeps the whole column as string.
                var t = values.Count > 0 && values.All(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) ? typeof(long)
                    : values.Count > 0 && values.All(v => decimal.TryParse(v, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out _)) ? typeof(decimal)
                    : typeof(string);
                data.Columns.Add(c.ColumnName, t);
            }
            // Each cell is parsed with the same styles and invariant culture used to choose the
            // type, so a parse that passed the test succeeds here. DBNull stays as it is.
            foreach (DataRow r in text.Rows)
                data.Rows.Add(r.ItemArray.Select((v, i) => v is DBNull ? v
                    : data.Columns[i].DataType == typeof(long) ? long.Parse((string)v, CultureInfo.InvariantCulture)
                    : data.Columns[i].DataType == typeof(decimal) ? decimal.Parse((string)v, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture)
                    : v).ToArray());
            // The history columns start empty and are filled by Stamp once the upload's version is
            // known.
            if (keepHistory)
            {
                data.Columns.Add(HistoryColumns[0], typeof(int));
                data.Columns.Add(HistoryColumns[1], typeof(int));
                data.Columns.Add(HistoryColumns[2], typeof(DateTime));
                data.Columns.Add(HistoryColumns[3], typeof(string));
            }
            return data;
        }

        /// <summary>
        /// The schema table (as SqlDataReader.GetSchemaTable names its columns) of the rows the
        /// file gives.
        /// </summary>
        public Task<DataTable> GetSchema()
        {
            // These column names follow SqlDataReader.GetSchemaTable, so callers can read this
            // schema as they would read a database reader's.
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("DataTypeName", typeof(string));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            foreach (DataColumn c in Data().Columns)
            {
                // Only the part of the SQL type before "(" is kept, so for example "decimal(…)" is
                // reported as "decimal".
                var sqlType = TableStore.SqlType(c);
                var name = sqlType.Split('(')[0];
                // The size is int.MaxValue for nvarchar, 8 for bigint and datetime, 4 for int and
                // 17 for any other type. Every column allows nulls.
                schema.Rows.Add(c.ColumnName, c.Ordinal, name == "nvarchar" ? int.MaxValue : name == "bigint" ? 8 : name == "int" ? 4 : name == "datetime" ? 8 : 17, name, true);
            }
            return Task.FromResult(schema);
        }

        /// <summary>
        /// Writes the file's rows to the table: a new table is made; an existing one must have the
        /// same columns (else InvalidOperationException) and is emptied first unless history is kept.
        /// </summary>
        public async Task CreateTableAndSaveData(string tableName, LogManager.RouteInfo routeInfo)
        {
            // The rows are read before any connection opens, so a missing file fails without
            // touching the database.
            var rows = Data();
            // A separate SqlConnection is built from the context's connection string so that the
            // transaction covers every step below. If anything throws before Commit, disposing the
            // transaction rolls all of it back.
            using (var db = new DashboardAppDataEntities())
            using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
            {
                await conn.OpenAsync();
                using (var tran = conn.BeginTransaction())
                {
                    // An existing table's column names are read with a TOP 0 query, which returns
                    // no rows.
                    if (TableStore.Exists(conn, tran, tableName))
                    {
                        var existing = new DataTable();
                        using (var cmd = new SqlCommand("SELECT TOP 0 * FROM " + TableStore.Full(tableName), conn, tran))
                        using (var reader = cmd.ExecuteReader())
                            existing.Load(reader);
                        // The history columns are removed from both lists before comparing. Names
                        // must match in the same order, ignoring case.
                        var have = existing.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => !HistoryColumns.Contains(c)).ToList();
                        var want = rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => !HistoryColumns.Contains(c)).ToList();
                        if (!have.SequenceEqual(want, StringComparer.OrdinalIgnoreCase))
                            throw new InvalidOperationException("The file's columns differ from the table's.");
                        // Appends only when history is kept and the table already has
                        // _UploadVersion. Otherwise the table is dropped and rebuilt, so earlier
                        // rows are lost and the history columns appear or disappear to match this
                        // upload.
                        if (keepHistory && existing.Columns.Contains(HistoryColumns[0]))
                        {
                            using (var cmd = new SqlCommand("SELECT MAX(" + TableStore.Quote(HistoryColumns[0]) + ") FROM " + TableStore.Full(tableName), conn, tran))
                            {
                                var last = cmd.ExecuteScalar();
                                // The new version is one above the table's highest. If the table
                                // is empty, MAX returns DBNull and the version is 1; for example,
                                // a highest version of 3 gives 4.
                                Stamp(rows, last is DBNull || last == null ? 1 : Convert.ToInt32(last) + 1);
                            }
                        }
                        else
                        {
                            TableStore.Drop(conn, tran, tableName);
                            TableStore.Create(conn, tran, tableName, rows);
                            Stamp(rows, 1);
                        }
                    }
                    else
                    {
                        TableStore.Create(conn, tran, tableName, rows);
                        Stamp(rows, 1);
                    }
                    // Runs in every branch, after the table exists with the right columns and the
                    // rows are stamped.
                    TableStore.Insert(conn, tran, tableName, rows);
                    tran.Commit();
                }
            }
            // The log entry is written only after a successful commit and records the table name
            // with the number of rows written.
            await LogManager.Instance.Log(routeInfo, "Datasources", "FileUpload", "Ok", fileName, tableName + ": " + rows.Rows.Count);
        }

        /// <summary>
        /// Does nothing when history is not kept, because the history columns then do not exist.
        /// </summary>
        private void Stamp(DataTable rows, int version)
        {
            if (!keepHistory)
                return;
            // One timestamp is taken before the loop, so all rows of one upload carry the same
            // local time.
            var now = DateTime.Now;
            foreach (DataRow r in rows.Rows)
            {
                r[HistoryColumns[0]] = version;
                r[HistoryColumns[1]] = userId;
                r[HistoryColumns[2]] = now;
                r[HistoryColumns[3]] = fileName;
            }
        }
    }
}
