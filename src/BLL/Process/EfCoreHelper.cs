/*
 * Runs a raw SQL query on the connection of a DashboardAppDataEntities context and returns every
 * row as a dictionary of column name to value. The connection is borrowed from the context. It is
 * opened only when it is not already open, and only then closed again. A caller that opened it
 * beforehand therefore finds it still open afterwards.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using EDMs;

namespace solmerio.BLL.Process
{
    public static class EfCoreHelper
    {
        /// <summary>
        /// The rows of a raw query, each as column name to value (DBNull as null); parameters are
        /// DbParameters (e.g. SqlParameter) the query names.
        /// </summary>
        public static List<Dictionary<string, object>> RawSqlQueryDic(string sql, DashboardAppDataEntities db, params object[] parameters)
        {
            var rows = new List<Dictionary<string, object>>();
            var connection = db.Database.Connection;
            // Remembers whether this call opened the connection, so that the finally block never
            // closes a connection the caller opened.
            var opened = connection.State != ConnectionState.Open;
            if (opened) connection.Open();
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Each parameter is cast to DbParameter, so passing a plain value instead of a
                    // DbParameter throws InvalidCastException before the query runs.
                    foreach (DbParameter parameter in parameters)
                        command.Parameters.Add(parameter);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            rows.Add(row);
                        }
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
            return rows;
        }
    }
}
