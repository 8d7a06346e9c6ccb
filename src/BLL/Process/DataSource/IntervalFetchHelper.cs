using System;
using System.Globalization;
using System.Linq;
using BLL.Log;
using BLL.WebResource;
using EDMs;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Bounds of the intervals of an interval-fetched source, as text in the source's calendar
    /// and format.
    /// </summary>
    public static class IntervalFetchHelper
    {
        private const string DefaultFormat = "yyyy/MM/dd HH:mm";

        /// <summary>
        /// The interval a test of the source reads: from the end of its newest fetched interval
        /// (or one day back) to now; null when interval fetch is off.
        /// </summary>
        public static IntervalFetchParameter getRequest(long id, IntervalFetchModel model, LogManager.RouteInfo routeInfo = null)
        {
            if (model == null || !model.enable)
                return null;
            var to = DateTime.Now;
            var from = to.AddDays(-1);
            using (var db = new DashboardAppDataEntities())
            {
                var last = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id).OrderByDescending(m => m.ExecuteDate).FirstOrDefault();
                if (last != null)
                {
                    try { from = stringToDate(last.To, model); }
                    catch (FormatException) { }
                }
            }
            return new IntervalFetchParameter { Id = 0, From = getDate(from, model), To = getDate(to, model) };
        }

        /// <summary>
        /// Reads a bound written in the source's calendar and format.
        /// </summary>
        public static DateTime stringToDate(string text, IntervalFetchModel model)
        {
            var format = string.IsNullOrEmpty(model?.format) ? DefaultFormat : model.format;
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            if (model?.dateType == IntervalFetchModel.Persian)
                return PersianToDate(text, format);
            if (DateTime.TryParseExact(text, format, culture, DateTimeStyles.None, out var date)
                || DateTime.TryParse(text, culture, DateTimeStyles.None, out date))
                return date;
            throw new FormatException("تاریخ «" + text + "» با قالب " + format + " خوانده نمی‌شود");
        }

        /// <summary>
        /// Writes a bound in the source's calendar and format.
        /// </summary>
        public static string getDate(DateTime date, IntervalFetchModel model)
        {
            var format = string.IsNullOrEmpty(model?.format) ? DefaultFormat : model.format;
            if (model?.dateType != IntervalFetchModel.Persian)
                return date.ToString(format, CultureInfo.InvariantCulture);
            return WebAccessibleResource.DataMatchFunction.setInput("fa:" + format, date);
        }

        private static DateTime PersianToDate(string text, string format)
        {
            int Part(string token)
            {
                var at = format.IndexOf(token, StringComparison.Ordinal);
                if (at < 0) return -1;
                // A date without its time ("1402/01/15" read as "yyyy/MM/dd HH:mm") is midnight.
                if (text != null && at >= text.Length && (token == "HH" || token == "mm" || token == "ss")) return -1;
                if (text == null || at + token.Length > text.Length || !int.TryParse(text.Substring(at, token.Length), out var v))
                    throw new FormatException("تاریخ «" + text + "» با قالب " + format + " خوانده نمی‌شود");
                return v;
            }
            var y = Part("yyyy"); var mo = Part("MM"); var d = Part("dd");
            var h = Part("HH"); var mi = Part("mm"); var s = Part("ss");
            return new PersianCalendar().ToDateTime(y, mo, d, Math.Max(h, 0), Math.Max(mi, 0), Math.Max(s, 0), 0);
        }
    }
}
