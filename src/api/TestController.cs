/*
 * Serves fixed sample data and two file conversion helpers. b64 reads a zip file, encodes it as
 * Base64 and writes the text to disk; zip reads Base64 text from a file and writes the decoded
 * bytes. get and getCSV build the same in-memory list of ten Item records. get filters that list
 * by a date range and returns JSON, while getCSV renders every record as plain comma-separated
 * text using Item's ToString.
 */
using BLL.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Http;

namespace Web.api
{
    public class TestController : ApiController
    {
        /// <summary>
        /// Requires an authenticated user; the whole file is read into memory, and the Base64 text
        /// is about four thirds the size of the zip.
        /// </summary>
        [HttpGet]
        [Authorize]
        public IHttpActionResult b64()
        {
            var zipBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes("D:\\dashboard\\programs\\deploy\\deploy.zip"));
            System.IO.File.WriteAllText("D:\\dashboard\\programs\\deploy\\deploy.txt", zipBase64);
            return Ok(new { result = true });
        }

        /// <summary>
        /// Requires an authenticated user; Convert.FromBase64String throws FormatException on
        /// invalid Base64 text, and then nothing is written.
        /// </summary>
        [HttpGet]
        [Authorize]
        public IHttpActionResult zip()
        {
            var bin = Convert.FromBase64String(System.IO.File.ReadAllText("c:\\zip.txt"));
            System.IO.File.WriteAllBytes("D:\\dashboard\\programs\\deploy\\deploy.txt", bin);
            return Ok(new { result = true });
        }

        /// <summary>
        /// Anonymous; from and to default to a range written in the same zero-padded year/month/day
        /// text form as EditedDate.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult get(string from = "1398/09/01", string to = "1398/09/15")
        {
            List<Item> items = new List<Item>();
            // Every call waits half a second before building the list.
            Thread.Sleep(500);
            items.Add(new Item { idf = 1.2f, id = 1, type = 1, value = 1, trash = 0, EditedDate = "1398/09/01" });
            items.Add(new Item { idf = 1.2f, id = 1, type = 2, value = 1, trash = 0, EditedDate = "1398/09/02" });
            items.Add(new Item { idf = 1.2f, id = 2, type = 1, value = 1, trash = 0, EditedDate = "1398/09/03" });
            items.Add(new Item { idf = 1.2f, id = 2, type = 2, value = 1, trash = 0, EditedDate = "1398/09/04" });
            items.Add(new Item { idf = 1.2f, id = 3, type = 1, value = 2, trash = 0, EditedDate = "1398/09/10" });
            items.Add(new Item { idf = 1.2f, id = 3, type = 2, value = 2, trash = 0, EditedDate = "1398/09/11" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 1, value = 1, trash = 0, EditedDate = "1398/09/12" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/13" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/14" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/15" });
            // If the filter throws, the unfiltered list is returned.
            var result = items;
            try
            {
                // Dates are compared as strings, which orders them correctly only because all
                // share the same zero-padded layout. from is exclusive and to is inclusive, so
                // with the defaults the item dated exactly at from is dropped and the other nine
                // are returned.
                result = items.Where(m => string.Compare(m.EditedDate, from) > 0 && string.Compare(m.EditedDate, to) <= 0).ToList();
            }
            catch (Exception)
            {
            }

            return Ok(result);

        }

        /// <summary>
        /// Anonymous; applies no range and returns all ten records under a header line, one per
        /// line, with a text/plain content type.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage getCSV()
        {
            List<Item> items = new List<Item>();
            items.Add(new Item { idf = 1.2f, id = 1, type = 1, value = 1, trash = 0, EditedDate = "1398/09/01" });
            items.Add(new Item { idf = 1.2f, id = 1, type = 2, value = 1, trash = 0, EditedDate = "1398/09/02" });
            items.Add(new Item { idf = 1.2f, id = 2, type = 1, value = 1, trash = 0, EditedDate = "1398/09/03" });
            items.Add(new Item { idf = 1.2f, id = 2, type = 2, value = 1, trash = 0, EditedDate = "1398/09/04" });
            items.Add(new Item { idf = 1.2f, id = 3, type = 1, value = 2, trash = 0, EditedDate = "1398/09/10" });
            items.Add(new Item { idf = 1.2f, id = 3, type = 2, value = 2, trash = 0, EditedDate = "1398/09/11" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 1, value = 1, trash = 0, EditedDate = "1398/09/12" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/13" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/14" });
            items.Add(new Item { idf = 1.2f, id = 4, type = 2, value = 3, trash = 0, EditedDate = "1398/09/15" });
            var sb = new StringBuilder();
            // The header columns match the three fields Item.ToString writes, in the same order.
            sb.AppendLine("id, value, date");
            items.ForEach(r =>
            {
                sb.AppendLine(r.ToString());
            });
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StringContent(sb.ToString());
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            return result;
        }

        /// <summary>
        /// Sample record; idf, type and trash appear in get's JSON but are left out of the CSV
        /// rows.
        /// </summary>
        public class Item
        {
            public float idf { get; set; }
            public int id { get; set; }
            public int value { get; set; }
            public int type { get; set; }
            public int trash { get; set; }
            public string EditedDate { get; set; }
            /// <summary>
            /// Builds one CSV row from id, value and EditedDate; for example, id 3 and value 2 give
            /// "3, 2, " followed by the date text.
            /// </summary>
            public override string ToString()
            {
                return $"{id}, {value}, {EditedDate}";
            }
        }
    }
}
