using System;
using System.Globalization;

namespace BLL.WebResource
{
    public static class WebAccessibleResource
    {
        public static class DataMatchFunction
        {
            /// <summary>
            /// A date written as the formula says: a .NET date format (e.g. "yyyyMMdd"), or after
            /// "fa:" the same tokens in the Persian calendar (e.g. "fa:yyyy/MM/dd").
            /// </summary>
            public static string setInput(string formula, DateTime date)
            {
                if (formula.StartsWith("fa:"))
                {
                    var pc = new PersianCalendar();
                    return formula.Substring(3).Replace("yyyy", pc.GetYear(date).ToString("0000")).Replace("MM", pc.GetMonth(date).ToString("00"))
                        .Replace("dd", pc.GetDayOfMonth(date).ToString("00")).Replace("HH", date.Hour.ToString("00"))
                        .Replace("mm", date.Minute.ToString("00")).Replace("ss", date.Second.ToString("00"));
                }
                return date.ToString(formula, CultureInfo.InvariantCulture);
            }
        }
    }
}
