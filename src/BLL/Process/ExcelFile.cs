using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ExcelDataReader;

namespace BLL.Process
{
    /// <summary>
    /// Reads workbooks (.xls and .xlsx, told apart by their content) with ExcelDataReader.
    /// </summary>
    internal static class ExcelFile
    {
        public static List<string> SheetNames(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                var names = new List<string>();
                do names.Add(reader.Name); while (reader.NextResult());
                return names;
            }
        }

        /// <summary>
        /// A sheet's rows: its first row names the columns (empty or repeated names get a
        /// number); at most count rows when count is above 0. Cells are kept as text, numbers
        /// and dates as .NET writes them invariantly.
        /// </summary>
        public static DataTable ReadSheet(string path, string sheetName, int count)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (!string.Equals(reader.Name, sheetName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(sheetName))
                    if (!reader.NextResult())
                        throw new UserErrorException("برگه «" + sheetName + "» در فایل نیست");
                var table = new DataTable(reader.Name);
                if (!reader.Read())
                    return table;
                for (int i = 0; i < reader.FieldCount; i++)
                    AddColumn(table, Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture), i);
                while ((count <= 0 || table.Rows.Count < count) && reader.Read())
                {
                    var values = Enumerable.Range(0, table.Columns.Count).Select(i =>
                    {
                        var v = i < reader.FieldCount ? reader.GetValue(i) : null;
                        return v == null ? (object)DBNull.Value
                            : v is DateTime d ? d.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                            : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    }).ToArray();
                    if (values.All(v => v is DBNull))
                        continue;
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        /// <summary>
        /// Adds the text column of the header of the i-th column: an empty header is named
        /// "Column" and its number, a repeated one gets "_" and its number.
        /// </summary>
        internal static void AddColumn(DataTable table, string header, int i)
        {
            var name = header?.Trim();
            if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
            while (table.Columns.Contains(name)) name += "_" + (i + 1);
            table.Columns.Add(name, typeof(string));
        }
    }
}
