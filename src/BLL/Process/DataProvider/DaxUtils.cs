using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// Queries of the analytical model (appSettings olapConnectionString, an Analysis Services
    /// server).
    /// </summary>
    public static class DaxUtils
    {
        /// <summary>
        /// Runs a DAX query on the analytical model; the rows with the column names first.
        /// </summary>
        public static List<List<string>> runDax(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new UserErrorException("پرس و جو خالی است");
            var cs = ConfigurationManager.AppSettings["olapConnectionString"];
            if (string.IsNullOrEmpty(cs))
                throw new UserErrorException("مدل تحلیلی تعریف نشده است");
            var rows = new List<List<string>>();
            using (var connection = new AdomdConnection(cs))
            {
                connection.Open();
                using (var command = new AdomdCommand(query, connection))
                using (var reader = command.ExecuteReader())
                {
                    var header = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                        header.Add(reader.GetName(i));
                    rows.Add(header);
                    while (reader.Read())
                    {
                        var row = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                            row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i).ToString());
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// A formula over the sources ([id{n}].[column], [id{n}]) written in DAX over the
        /// analytical model's tables ('table'[column], 'table'), a table being named as the
        /// source's table.
        /// </summary>
        public static string replaceToDaxFormat(string formula, DashboardAppDataEntities db)
        {
            var own = db == null;
            db = db ?? new DashboardAppDataEntities();
            try
            {
                string table(string id) => "'" + (db.tbl_DataSources.Find(long.Parse(id))?.TableName ?? "id" + id).Replace("'", "''") + "'";
                return Regex.Replace(formula ?? "", @"\[id(\d+)\](\.\[([^\]]*)\])?", m => table(m.Groups[1].Value) + (m.Groups[2].Success ? "[" + m.Groups[3].Value + "]" : ""));
            }
            finally
            {
                if (own)
                    db.Dispose();
            }
        }
    }
}
