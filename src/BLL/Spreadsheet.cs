/*
 * Builds a minimal xlsx package in memory as a zip of parts: the content-type list, the package
 * relationships, core properties carrying the title, a workbook naming one sheet, its
 * relationship, and the sheet itself. Every cell is written inline, either as text or as a number,
 * so no shared-strings or styles part is needed. Cell references come from the row number and the
 * letters Column derives from the column index.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace BLL
{
    /// <summary>
    /// Excel workbooks (xlsx, Office Open XML) written from rows of text.
    /// </summary>
    public static class Spreadsheet
    {
        /// <summary>
        /// A workbook of one sheet holding the rows (the first is the header); the cells of the
        /// columns numbersRowMask marks are written as numbers where they read as one. The
        /// title is the workbook's title.
        /// </summary>
        public static byte[] CreateSpreadsheetWorkbook(string name, List<List<string>> rows, string title, List<bool> numbersRowMask)
        {
            // leaveOpen is true so the MemoryStream is still readable after the archive is
            // disposed. The archive only finishes the zip when disposed, which is why ToArray
            // comes after the using block.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                void part(string path, string xml)
                {
                    // Each part is written as UTF-8 without a byte-order mark. Disposing the
                    // writer closes the entry before the next is created; a Create-mode archive
                    // allows only one open entry at a time.
                    using (var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)))
                        w.Write(xml);
                }
                const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
                part("[Content_Types].xml", head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/><Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
                part("_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
                // The title is XML-escaped, and a null title leaves dc:title empty.
                part("docProps/core.xml", head + "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + SecurityElement.Escape(title ?? "") + "</dc:title></cp:coreProperties>");
                part("xl/workbook.xml", head + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                part("xl/_rels/workbook.xml.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                var sb = new StringBuilder(head + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                for (int r = 0; r < rows.Count; r++)
                {
                    // Row references are 1-based, so row index 0 becomes row 1.
                    sb.Append("<row r=\"" + (r + 1) + "\">");
                    var row = rows[r] ?? new List<string>();
                    for (int c = 0; c < row.Count; c++)
                    {
                        var cell = Column(c) + (r + 1);
                        var v = row[c];
                        // A null cell is left out of the row entirely rather than written as empty
                        // text.
                        if (v == null)
                            continue;
                        // The first row is the header and always stays text. A column counts as
                        // numeric only if the mask has true at its index; columns past the end of
                        // the mask, or a null mask, give false. The value must parse in invariant
                        // culture: "1.5e3" becomes 1500, while "1,5" fails and stays text. The "R"
                        // format writes the double back without losing digits.
                        if (r > 0 && (numbersRowMask?.ElementAtOrDefault(c) ?? false) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                            sb.Append("<c r=\"" + cell + "\"><v>" + number.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                        else
                            sb.Append("<c r=\"" + cell + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(v) + "</t></is></c>");
                    }
                    sb.Append("</row>");
                }
                sb.Append("</sheetData></worksheet>");
                part("xl/worksheets/sheet1.xml", sb.ToString());
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Turns a 0-based column index into letters in bijective base 26: 0 gives A, 25 gives Z,
        /// 26 gives AA. For 27 the index becomes 28, (28-1)%26 = 1 gives B, then (28-1)/26 = 1
        /// gives A in front, so the result is AB.
        /// </summary>
        private static string Column(int index)
        {
            var name = "";
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }
    }
}
