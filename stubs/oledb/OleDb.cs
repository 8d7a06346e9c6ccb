// Stand-in for the part of System.Data.OleDb that the file-source upload calls: the Microsoft ACE
// OLE DB provider (a Windows component) is not on these machines and Mono's OleDb has no provider.
// OleDbConnection opens the workbook named by "Data Source" and lists its sheets, as the ACE
// provider's GetOleDbSchemaTable(Tables) does ("Sheet1$"); it reads workbooks with ExcelDataReader.
// Defined in the web project's own source, these types are used there instead of System.Data's.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public sealed class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider { get => TryGetValue("Provider", out var v) ? (string)v : null; set => this["Provider"] = value; }
        public string DataSource { get => TryGetValue("Data Source", out var v) ? (string)v : null; set => this["Data Source"] = value; }
    }

    public sealed class OleDbConnection : IDisposable
    {
        private readonly string path;
        private List<string> sheets;

        public OleDbConnection(string connectionString)
        {
            var b = new OleDbConnectionStringBuilder { ConnectionString = connectionString };
            if (b.Provider == null || !b.Provider.StartsWith("Microsoft.ACE.OLEDB.", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only the Microsoft.ACE.OLEDB provider is available.");
            path = b.DataSource;
        }

        /// <summary>
        /// Opens the workbook (a missing or unreadable file throws, as the provider does).
        /// </summary>
        public void Open()
        {
            sheets = new List<string>();
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
                do sheets.Add(reader.Name); while (reader.NextResult());
        }

        /// <summary>
        /// For OleDbSchemaGuid.Tables: one row per sheet, TABLE_NAME its name followed by "$".
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (schema != OleDbSchemaGuid.Tables || sheets == null)
                throw new InvalidOperationException("Only the list of sheets of an open workbook is available.");
            var table = new DataTable("Tables");
            table.Columns.Add("TABLE_NAME", typeof(string));
            table.Columns.Add("TABLE_TYPE", typeof(string));
            foreach (var s in sheets)
                table.Rows.Add(s + "$", "TABLE");
            return table;
        }

        public void Close()
        {
            sheets = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
