using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.KPI.KpiModels;
using BLL.Process;
using EDMs;
using solmerio.BLL.Process;

namespace BLL.KPI
{
    /// <summary>
    /// Reading and writing indicators' values (kpi_Values: one row per value, with its Persian
    /// date, its indicator and a column per dimension).
    /// </summary>
    public static class KpiHelper
    {
        /// <summary>
        /// A leaf indicator's value: its rows of kpi_Values (those of the indicator it links to,
        /// for a link) between its start and end, summed up by its aggregation (avg when unset);
        /// null when it has no rows.
        /// </summary>
        public static double? GetKpiDbValue(DashboardAppDataEntities db, KpiModel item)
        {
            var id = item.dataMode == "link" ? (item.link ?? 0) : item.id;
            var sql = "select [Value], [PersianDate], [Id] from [dbo].[kpi_Values] where KpiId=@id and [Value] is not null";
            var parameters = new List<object> { new SqlParameter("@id", id) };
            if (!string.IsNullOrEmpty(item.start))
            {
                sql += " and [PersianDate] >= @start";
                parameters.Add(new SqlParameter("@start", item.start));
            }
            if (!string.IsNullOrEmpty(item.end))
            {
                sql += " and [PersianDate] <= @end";
                parameters.Add(new SqlParameter("@end", item.end));
            }
            var rows = EfCoreHelper.RawSqlQueryDic(sql, db, parameters.ToArray());
            if (rows.Count == 0)
                return null;
            var values = rows.Select(r => Convert.ToDouble(r["Value"], CultureInfo.InvariantCulture)).ToList();
            switch ((item.aggregation ?? "avg").ToLower())
            {
                case "sum":
                    return values.Sum();
                case "min":
                    return values.Min();
                case "max":
                    return values.Max();
                case "count":
                    return values.Count;
                case "last":
                    return Convert.ToDouble(rows.OrderBy(r => r["PersianDate"]?.ToString()).ThenBy(r => Convert.ToInt64(r["Id"])).Last()["Value"], CultureInfo.InvariantCulture);
                default:
                    return values.Average();
            }
        }

        /// <summary>
        /// Makes the indicator take its values from another one (its dimensions become the other
        /// one's). The other must exist and not be the indicator itself or a link back to it.
        /// </summary>
        public static void link(DashboardAppDataEntities db, int id, int linkTo)
        {
            var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == id);
            var target = db.kpi_Kpis.FirstOrDefault(m => m.Id == linkTo);
            if (kpi == null || target == null || linkTo == id)
                throw new UserErrorException("شاخص مقصد پیوند پیدا نشد");
            if (target.DataMode == "link" && target.Link == id)
                throw new UserErrorException("دو شاخص نمی‌توانند به یکدیگر پیوند داشته باشند");
            kpi.kpi_Kpi_Dimention.Clear();
            foreach (var d in target.kpi_Kpi_Dimention.ToList())
                kpi.kpi_Kpi_Dimention.Add(new kpi_Kpi_Dimention { DimentionId = d.DimentionId });
        }

        /// <summary>
        /// A chart's cell as a value of kpi_Values: the number it holds (commas and Persian digits
        /// allowed), DBNull when it holds none.
        /// </summary>
        public static object getKpiValue(string text)
        {
            var normal = Forms.Control.LatinDigits(text ?? "").Replace(",", "").Replace("٬", "").Trim();
            return double.TryParse(normal, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? (object)value : DBNull.Value;
        }

        /// <summary>
        /// The Persian date (yyyy/MM/dd) a value is kept under: the date given (Persian, or
        /// Gregorian from the year 1700 on; any separator) moved to the start of the indicator's
        /// period: the month for "month"/"monthly", the season for "season"/"seasonal"/"quarter",
        /// the year for "year"/"yearly", else the day itself. Text that is no date is kept as it is.
        /// </summary>
        public static string getDateValue(kpi_Kpis kpi, string date)
        {
            var m = Regex.Match(Forms.Control.LatinDigits(date ?? ""), @"(\d{4})\D(\d{1,2})\D(\d{1,2})");
            if (!m.Success)
                return date;
            int y = int.Parse(m.Groups[1].Value), mo = int.Parse(m.Groups[2].Value), d = int.Parse(m.Groups[3].Value);
            if (y >= 1700)
            {
                var pc = new PersianCalendar();
                var g = new DateTime(y, mo, d);
                y = pc.GetYear(g);
                mo = pc.GetMonth(g);
                d = pc.GetDayOfMonth(g);
            }
            switch ((kpi?.Period ?? "").ToLower())
            {
                case "month":
                case "monthly":
                    d = 1;
                    break;
                case "season":
                case "seasonal":
                case "quarter":
                    mo = (mo - 1) / 3 * 3 + 1;
                    d = 1;
                    break;
                case "year":
                case "yearly":
                    mo = 1;
                    d = 1;
                    break;
            }
            return $"{y:0000}/{mo:00}/{d:00}";
        }
    }
}
