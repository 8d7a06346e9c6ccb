using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Values of global variables and filter controls that come from a function of today's date.
    /// </summary>
    public static class GlobalVariable
    {
        /// <summary>
        /// The dates a function (Value[0]: TODAY, YESTERDAY, THIS_WEEK, THIS_MONTH, THIS_YEAR,
        /// LAST_7_DAYS, LAST_30_DAYS) gives, as a range from-to in Value[1]'s calendar
        /// ("gregorian" yyyy-MM-dd, otherwise Persian yyyy/MM/dd), as a condition on the
        /// formula (Key); Parameters hold the two dates.
        /// </summary>
        public static Condition GetValueFromFunction(UsersProperty row)
        {
            return GetValueFromFunction(row, "", null);
        }

        public static Condition GetValueFromFunction(UsersProperty row, string prefix, string username)
        {
            var function = (row.Value?.ElementAtOrDefault(0) ?? "").ToUpperInvariant();
            var gregorian = string.Equals(row.Value?.ElementAtOrDefault(1), "gregorian", StringComparison.OrdinalIgnoreCase);
            var today = DateTime.Today;
            var pc = new System.Globalization.PersianCalendar();
            DateTime from;
            DateTime to = today;
            switch (function)
            {
                case "TODAY": from = today; break;
                case "YESTERDAY": from = to = today.AddDays(-1); break;
                case "THIS_WEEK": from = today.AddDays(-(((int)today.DayOfWeek + 1) % 7)); break;
                case "THIS_MONTH": from = gregorian ? new DateTime(today.Year, today.Month, 1) : pc.ToDateTime(pc.GetYear(today), pc.GetMonth(today), 1, 0, 0, 0, 0); break;
                case "THIS_YEAR": from = gregorian ? new DateTime(today.Year, 1, 1) : pc.ToDateTime(pc.GetYear(today), 1, 1, 0, 0, 0, 0); break;
                case "LAST_7_DAYS": from = today.AddDays(-6); break;
                case "LAST_30_DAYS": from = today.AddDays(-29); break;
                default: throw new UserErrorException("تابع «" + function + "» شناخته نشده است");
            }
            string text(DateTime d) => gregorian ? d.ToString("yyyy-MM-dd") : CommonUtils.PersianDateString(d);
            var c = new Condition();
            var p1 = new[] { "@gv" + prefix + "0", text(from) };
            var p2 = new[] { "@gv" + prefix + "1", text(to) };
            c.Parameters.Add(p1);
            c.Parameters.Add(p2);
            c.list.Add(row.Key + " >= " + p1[0]);
            c.list.Add(row.Key + " <= " + p2[0]);
            return c;
        }
    }
}
