using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace BLL.Process
{
    /// <summary>
    /// Writes Excel workbooks (xlsx) with the Open XML SDK.
    /// </summary>
    public static class Spreadsheet
    {
        /// <summary>
        /// A workbook of one sheet (named after title, "Sheet1" when none) holding the rows,
        /// saved at path and returned as bytes. Cells of the columns numbersRowMask flags are
        /// written as numbers where they hold one (the first row, the header, always as text).
        /// </summary>
        public static byte[] CreateSpreadsheetWorkbook(string path, List<List<string>> rows, string title, List<bool> numbersRowMask)
        {
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                sheetPart.Worksheet = new Worksheet(data);
                var r = 0;
                foreach (var row in rows ?? new List<List<string>>())
                {
                    var xrow = new Row();
                    for (int c = 0; c < (row?.Count ?? 0); c++)
                    {
                        var text = row[c];
                        var isNumber = r > 0 && numbersRowMask != null && c < numbersRowMask.Count && numbersRowMask[c]
                            && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
                        xrow.Append(isNumber
                            ? new Cell { DataType = CellValues.Number, CellValue = new CellValue(text) }
                            : new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text ?? "")) });
                    }
                    data.Append(xrow);
                    r++;
                }
                var name = new string((string.IsNullOrWhiteSpace(title) ? "Sheet1" : title).Where(ch => "[]:*?/\\".IndexOf(ch) < 0).Take(31).ToArray());
                workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(sheetPart), SheetId = 1, Name = name.Length == 0 ? "Sheet1" : name }));
                workbookPart.Workbook.Save();
            }
            var bytes = stream.ToArray();
            if (!string.IsNullOrEmpty(path))
                File.WriteAllBytes(path, bytes);
            return bytes;
        }
    }
}
