/*
 * Turns chart data into an Excel workbook and builds the path it is saved under. getFile reshapes
 * either a pivot or a flat table into rows of strings under a header row. It marks which columns
 * are numeric, strips disallowed characters and hands the rows to
 * Spreadsheet.CreateSpreadsheetWorkbook. getName builds a cleaned, date-stamped .xlsx path in the
 * server's tmp folder.
 */
using BLL;
using BLL.cube;
using BLL.Filter;
using BLL.Security;
using BLL.Setting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BLL.Process
{
    class ExcelHelper
    {

        internal static byte[] getFile(Dictionary<string, object> chartData, string name)
        {
            // The dictionary is serialized and read back against the anonymous template below,
            // which gives typed access to its keys.
            string json = JsonConvert.SerializeObject(chartData);
            var matrix = new List<List<string>>();
            var template = new
            {
                title = "",
                isPivot = -1,
                matrix = new List<DataProvider.DimensionInfo>(),
                series = new{ labels = new List<string>(),data = new List<List<string>>()},
                nonPivotMatrix = new List<List<string>>(),
                headers = new List<string>(),
                ColumnIsNumeric = new List<bool>(),
                CurrentDimName = new List<string>()
            };
            var payload = JsonConvert.DeserializeAnonymousType(json, template);
            var title = payload.title;
            List<bool> numbersRowMask;
            // A non-negative isPivot selects the pivot shape: each series.data row gets the
            // captions of the matrix entry at the same index prepended, and CurrentDimName is
            // prepended to the labels.
            if (payload.isPivot > -1)
            {
                matrix = payload.series?.data?.Select((m, i) =>
                {
                    // Reversing and then inserting each caption at position 0 keeps the original
                    // order: captions [A, B] and row [1, 2] give [B, 1, 2], then [A, B, 1, 2].
                    var names = payload.matrix[i].captions.ToList();
                    names.Reverse();
                    foreach (var k in names)
                        m.Insert(0, k);
                    return m;
                }).ToList();
                var headers = payload.series.labels.ToList();
                var dimNames = payload.CurrentDimName.ToList();
                dimNames.Reverse();
                foreach (var k in dimNames)
                    headers.Insert(0, k);
                matrix.Insert(0,headers);
                // Columns past the first entry's caption count are numeric, so two captions and
                // headers [d1, d2, x, y] give [false, false, true, true].
                numbersRowMask = headers.Select((m, i) => i >= payload.matrix[0].captions.Count).ToList();
            }
            else
            {
                matrix = payload.nonPivotMatrix;
                matrix.Insert(0, payload.headers);
                numbersRowMask = payload.ColumnIsNumeric;
            }

            // Strips characters outside the listed XML-legal and Arabic-script ranges so the
            // workbook stays writable (U+10000-U+10FFFF as their UTF-16 surrogate halves).
            string RegularExp = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF\u0600-\u0700]";
            // Null rows and null cells pass through unchanged.
            matrix = matrix.Select(m => m?.Select((rx) => rx == null ? null : Regex.Replace(rx, RegularExp, String.Empty)).ToList()).ToList();

            return Spreadsheet.CreateSpreadsheetWorkbook(name, matrix,title, numbersRowMask);
        }

        /// <summary>
        /// Invalid file and path characters become spaces, whitespace runs collapse and ends are
        /// trimmed. The Persian-calendar date is appended with month and day padded to two digits,
        /// so "Sales/Q1" becomes "Sales Q1-YYYY-MM-DD.xlsx". Only the path is returned.
        /// </summary>
        internal static string getName(string chartName)
        {
            string allInvalidChars =
           new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            var pc = new PersianCalendar();
            var name = chartName;
            foreach (char c in allInvalidChars)
                name = name.Replace(c.ToString(), " ");
            name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();
            name += $"-{pc.GetYear(DateTime.Now)}-{pc.GetMonth(DateTime.Now):00}-{pc.GetDayOfMonth(DateTime.Now):00}.xlsx";
            var folder = Path.Combine(StaticSettings.ServerRootPath, "tmp");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder,name);
        }
    }
}
