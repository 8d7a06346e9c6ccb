using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Global variables: values shared by the filters of every chart.
    /// </summary>
    public static class GlobalVariable
    {
        /// <summary>
        /// The value of a default function for a column (Key, its formula). Value holds the
        /// function and its settings: name, date format, first unit, second unit, first count,
        /// second count. TODAY gives today; AGO the date a count of units (day, week, month,
        /// year) back; BETWEEN the dates both counts back; NONE nothing. Dates are Persian,
        /// in the format (yyyy/MM/dd when none).
        /// </summary>
        public static Task<Condition> GetValueFromFunction(UsersProperty row)
        {
            var values = row.Value ?? new List<string>();
            string At(int i) => values.Count > i ? values[i] : null;
            var condition = new Condition();
            var format = string.IsNullOrEmpty(At(1)) ? "yyyy/MM/dd" : At(1);
            switch ((At(0) ?? "NONE").ToUpperInvariant())
            {
                case "NONE":
                    break;
                case "TODAY":
                    condition.Parameters.Add(new[] { row.Key, Persian(DateTime.Today, format) });
                    break;
                case "AGO":
                    condition.Parameters.Add(new[] { row.Key, Persian(Back(At(2), At(4)), format) });
                    break;
                case "BETWEEN":
                    condition.Parameters.Add(new[] { row.Key, Persian(Back(At(2), At(4)), format) });
                    condition.Parameters.Add(new[] { row.Key, Persian(Back(At(3), At(5)), format) });
                    break;
                default:
                    throw new UserErrorException("تابع «" + At(0) + "» شناخته نیست");
            }
            return Task.FromResult(condition);
        }

        /// <summary>
        /// The same for a viewer (username) and the owner of the variables (variableUsername):
        /// the functions give the same dates for everyone.
        /// </summary>
        public static Task<Condition> GetValueFromFunction(UsersProperty row, string username, string variableUsername)
        {
            return GetValueFromFunction(row);
        }

        private static DateTime Back(string unit, string count)
        {
            int.TryParse(count, out var n);
            switch ((unit ?? "day").ToLowerInvariant())
            {
                case "week": return DateTime.Today.AddDays(-7 * n);
                case "month": return new PersianCalendar().AddMonths(DateTime.Today, -n);
                case "year": return new PersianCalendar().AddYears(DateTime.Today, -n);
                default: return DateTime.Today.AddDays(-n);
            }
        }

        private static string Persian(DateTime date, string format)
        {
            var pc = new PersianCalendar();
            return format.Replace("yyyy", pc.GetYear(date).ToString("0000"))
                .Replace("MM", pc.GetMonth(date).ToString("00"))
                .Replace("dd", pc.GetDayOfMonth(date).ToString("00"));
        }
    }
}
