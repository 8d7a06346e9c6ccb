using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BLL.Forms;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using EDMs;
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace BLL.FastReport
{
    /// <summary>
    /// Report templates of forms in FastReport's format (frx, XML): a default template made
    /// from a form's controls, and a form row printed to PDF by a template. A template's
    /// Dictionary names the form's table and columns; its pages hold bands, one below the other,
    /// whose TextObjects are placed at Left/Top (pixels at 96 dpi) and show their Text with each
    /// [table.column] replaced by the row's value.
    /// </summary>
    public static class exportPdf
    {
        private const double RowHeight = 18.9;

        private static List<Control> Columns(tbl_Forms form)
        {
            var model = JsonConvert.DeserializeObject<Model>(string.IsNullOrEmpty(form.Detail) ? "{}" : form.Detail) ?? new Model();
            return Tables.GetAllControls(model).Where(m => !string.IsNullOrEmpty(m.columnName)).ToList();
        }

        private static XElement Dictionary(tbl_Forms form, List<Control> columns)
        {
            return new XElement("Dictionary",
                new XElement("TableDataSource", new XAttribute("Name", form.TableName), new XAttribute("ReferenceName", form.TableName), new XAttribute("TableName", form.TableName),
                    new XElement("Column", new XAttribute("Name", "_id"), new XAttribute("DataType", "System.Int32")),
                    columns.Select(c => new XElement("Column", new XAttribute("Name", c.columnName), new XAttribute("DataType", "System.String"), new XAttribute("Caption", c.caption ?? c.columnName)))));
        }

        /// <summary>
        /// The default template of a form: its name as title, then each control's caption and
        /// value on a row.
        /// </summary>
        public static byte[] createfrxBaseOnForm(LogManager.RouteInfo routeInfo, tbl_Forms form)
        {
            if (form == null)
                throw new UserErrorException("فرم یافت نشد");
            var columns = Columns(form);
            var report = new XElement("Report", new XAttribute("ReportInfo.Name", form.Name ?? ""),
                Dictionary(form, columns),
                new XElement("ReportPage", new XAttribute("Name", "Page1"),
                    new XElement("ReportTitleBand", new XAttribute("Name", "ReportTitle1"), new XAttribute("Height", "37.8"),
                        new XElement("TextObject", new XAttribute("Name", "Title"), new XAttribute("Left", "0"), new XAttribute("Top", "0"),
                            new XAttribute("Width", "718.2"), new XAttribute("Height", "28.35"), new XAttribute("Text", form.Name ?? ""))),
                    new XElement("DataBand", new XAttribute("Name", "Data1"), new XAttribute("DataSource", form.TableName),
                        new XAttribute("Height", (columns.Count * RowHeight).ToString(CultureInfo.InvariantCulture)),
                        columns.SelectMany((c, i) => new[]
                        {
                            new XElement("TextObject", new XAttribute("Name", "Caption" + i), new XAttribute("Left", "0"), new XAttribute("Top", (i * RowHeight).ToString(CultureInfo.InvariantCulture)),
                                new XAttribute("Width", "200"), new XAttribute("Height", RowHeight.ToString(CultureInfo.InvariantCulture)), new XAttribute("Text", c.caption ?? c.columnName)),
                            new XElement("TextObject", new XAttribute("Name", "Value" + i), new XAttribute("Left", "210"), new XAttribute("Top", (i * RowHeight).ToString(CultureInfo.InvariantCulture)),
                                new XAttribute("Width", "508.2"), new XAttribute("Height", RowHeight.ToString(CultureInfo.InvariantCulture)), new XAttribute("Text", "[" + form.TableName + "." + c.columnName + "]"))
                        }))));
            return Encoding.UTF8.GetBytes(new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + report.ToString());
        }

        /// <summary>
        /// The template with its Dictionary (its table and columns) replaced by that of the
        /// default template, so it follows the form's controls as they are now.
        /// </summary>
        public static byte[] updateDataConnection(byte[] defaultFrx, byte[] template)
        {
            var fresh = XDocument.Parse(Encoding.UTF8.GetString(defaultFrx).TrimStart('\uFEFF'));
            var doc = XDocument.Parse(Encoding.UTF8.GetString(template).TrimStart('\uFEFF'));
            doc.Root.Elements("Dictionary").Remove();
            doc.Root.AddFirst(new XElement(fresh.Root.Element("Dictionary")));
            return Encoding.UTF8.GetBytes(doc.Declaration + Environment.NewLine + doc.Root);
        }

        /// <summary>
        /// A row of a form (its _id) printed to PDF by a template of the form (or the default one).
        /// </summary>
        public static byte[] createPdfOnFormRow(LogManager.RouteInfo routeInfo, tbl_Forms form, int rowId, int templateId)
        {
            if (form == null)
                throw new UserErrorException("فرم یافت نشد");
            byte[] frx;
            using (var db = new DashboardAppDataEntities())
            {
                var template = db.tbl_ReportTemplates.FirstOrDefault(m => m.Id == templateId && m.Scope == ScopeAccess.Form && m.ObjectId == form.Id);
                frx = template == null ? createfrxBaseOnForm(routeInfo, form) : template.Data;
            }
            var doc = XDocument.Parse(Encoding.UTF8.GetString(frx).TrimStart('\uFEFF'));
            var table = TableFromPivot.Run("SELECT * FROM " + Tables.Q(form.TableName) + " WHERE [_id] = @row", new List<string[]> { new[] { "@row", rowId.ToString(), "float" } });
            var row = table.Item2.FirstOrDefault() ?? throw new UserErrorException("ردیف " + rowId + " در فرم وجود ندارد");
            var values = table.Item1.Select((c, i) => new { c, v = row[i] }).ToDictionary(m => m.c, m => m.v, StringComparer.OrdinalIgnoreCase);

            var pdf = new PdfDocument();
            pdf.Info.Title = form.Name;
            var font = new XFont("DejaVu Sans", 10, XFontStyle.Regular);
            foreach (var reportPage in doc.Root.Elements("ReportPage"))
            {
                var page = pdf.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    double top = 28;
                    foreach (var band in reportPage.Elements().Where(m => m.Name.LocalName.EndsWith("Band")))
                    {
                        foreach (var text in band.Descendants("TextObject"))
                        {
                            var content = Regex.Replace((string)text.Attribute("Text") ?? "", @"\[([^\[\]]+)\]", m =>
                            {
                                var name = m.Groups[1].Value;
                                var column = name.Contains('.') ? name.Substring(name.LastIndexOf('.') + 1) : name;
                                return values.TryGetValue(column, out var v) ? v ?? "" : m.Value;
                            });
                            gfx.DrawString(content, font, XBrushes.Black,
                                new XRect(28 + Px(text, "Left"), top + Px(text, "Top"), Math.Max(1, Px(text, "Width")), Math.Max(1, Px(text, "Height"))),
                                XStringFormats.TopLeft);
                        }
                        top += Px(band, "Height");
                    }
                }
            }
            using (var ms = new MemoryStream())
            {
                pdf.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A size of the template in points (its pixels are at 96 dpi).
        /// </summary>
        private static double Px(XElement element, string attribute)
        {
            return double.TryParse((string)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? px * 0.75 : 0;
        }
    }
}
