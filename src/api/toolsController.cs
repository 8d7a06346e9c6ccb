/*
 * Maintenance endpoints that work on server files and the database. They read a geo name column,
 * export a form table's translations into locale JS files, and pack a deploy zip into base64 text
 * or unpack such text back into bytes. Others read coordinates from a text file or install an
 * update zip over the site root. ExportFormToFile and Install require the updateEnable app setting
 * and the Users_ChangeData permission.
 */
using Newtonsoft.Json;
using System;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using static BLL.Log.LogManager;

namespace Web.api
{
    public class toolsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult geojson()
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                // Only one column is selected, so SqlQuery<string> maps each row to that column's
                // value.
                string q = "SELECT [ostn_name] FROM [geo].[dbo].[a] ";
                var data = db.Database.SqlQuery<string>(q).ToList();

                return Ok(new { data });
            }
        }

        [HttpGet]
        public void ExportFormToFile(int formId, string keyColumn, string faColumn, string enColumn)
        {
            if (!BLL.Process.CommonUtils.AppSettings.updateEnable())
            {
                throw new Exception("Add key in appSettings: updateEnable");
            }
            var r = GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.Security.FunctionalPermission.Users_ChangeData, User.Identity.Name, r);

            // Doubles each "]" so a column name stays inside its brackets: a]b becomes [a]]b]. The
            // form's table name is inserted without this step.
            string Quote(string name) => name?.Replace("]", "]]");

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                var form = db.tbl_Forms.Find(formId);

                // SqlQuery maps the key, fa and en aliases onto TranslateItem by name. The query
                // is deferred, so each of the two ToList calls below runs it again.
                var list = db.Database.SqlQuery<TranslateItem>($"Select [{Quote(keyColumn)}] as [key], [{Quote(faColumn)}] as fa, [{Quote(enColumn)}] as en from {BLL.Process.DataSource.Helper.schema}.[{form.TableName}]");

                // Each line is a tab-indented key/value pair with both parts escaped by
                // JavaScriptStringEncode. Joined with a comma and CRLF inside braces, each file
                // holds one object literal.
                var faLines = list.Select(m => $"\t\"{HttpUtility.JavaScriptStringEncode(m.key)}\":\"{HttpUtility.JavaScriptStringEncode(m.fa)}\"").ToList();
                var enLines = list.Select(m => $"\t\"{HttpUtility.JavaScriptStringEncode(m.key)}\":\"{HttpUtility.JavaScriptStringEncode(m.en)}\"").ToList();

                File.WriteAllText(@"D:\web\Web\src\locales\locale-fa.js", $"{{\r\n{string.Join(",\r\n", faLines)}\r\n}}");
                File.WriteAllText(@"D:\web\Web\src\locales\locale-en.js", $"{{\r\n{string.Join(",\r\n", enLines)}\r\n}}");
            }
        }

        public class TranslateItem
        {
            public string key { get; set; }
            public string fa { get; set; }
            public string en { get; set; }
        }

        [HttpGet]
        public IHttpActionResult b64()
        {
            // The base64 text goes after a fixed header line, and zip removes that same header
            // before decoding, so the two must match.
            var txt = Convert.ToBase64String(File.ReadAllBytes(@"D:\dashboard\programs\deploy\deploy.zip"));
            File.WriteAllText(@"D:\dashboard\programs\deploy\deploy.txt", "salam\r\n" + txt); ;
            return Ok(new { success = true });
        }

        [HttpGet]
        public IHttpActionResult dec(string id)
        {
            var r = GetRouteInfo(this);
            // Passes id and the route info to the Security helper and returns its output
            // unchanged.
            var dec = BLL.Security.Obfuscator.DeObfuscate(id, r);
            return Ok(new { success = true, data = dec });
        }

        [HttpGet]
        public IHttpActionResult zip(string id)
        {
            string fp = HttpContext.Current.Server.MapPath("~/App_Data");

            // GetFileName drops any directory part, so x/deploy.txt reads App_Data/deploy.txt.
            var file = Path.Combine(fp, Path.GetFileName(id));

            // The header from b64 is removed and the rest is decoded. The bytes go next to the
            // source file under the same name with "_zip" appended.
            var txt = File.ReadAllText(file).Replace("salam\r\n", ""); ;
            var bytes = Convert.FromBase64String(txt);
            File.WriteAllBytes(file + "_zip", bytes);

            return Ok(new { success = true });
        }

        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult att()
        {
            // The sample array only gives DeserializeAnonymousType the element shape and types;
            // its values are discarded.
            var d = JsonConvert.DeserializeAnonymousType(File.ReadAllText(@"D:\geo.txt"), new[] { new { revId = 20, uid = "5-1-205317-7-0-0-0", name = "M5", rev_user = 20, x = 248.61904255D, y = 76.93098761571295D, H_5_2 = 248.61904200396305D } }).ToList();

            return Ok(d);
        }

        [HttpGet]
        public string Install(string id)
        {
            if (!BLL.Process.CommonUtils.AppSettings.updateEnable())
            {
                throw new Exception("Add key in appSettings: updateEnable");
            }
            var r = GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)BLL.Security.FunctionalPermission.Users_ChangeData, User.Identity.Name, r);

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                string fp = HttpContext.Current.Server.MapPath("~/App_Data");

                var file = Path.Combine(fp, Path.GetFileName(id));

                string dir = Path.Combine(BLL.Process.StaticSettings.ServerRootPath, "update-files");

                Directory.CreateDirectory(dir);

                string root = Path.Combine(BLL.Process.StaticSettings.ServerRootPath);

                // DELETE all files in directories
                DirectoryInfo di = new DirectoryInfo(dir);
                // update-files is emptied first, because ExtractToDirectory throws when a file it
                // would extract already exists.
                foreach (FileInfo oldFile in di.GetFiles())
                {
                    oldFile.Delete();
                }
                foreach (DirectoryInfo subDirectory in di.GetDirectories())
                {
                    subDirectory.Delete(true);
                }

                ZipFile.ExtractToDirectory(file, dir);

                // Now Create all of the directories
                foreach (string dirPath in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(dirPath.Replace(dir, root));
                }

                // Copy all the files & Replaces any files with the same name
                foreach (string newPath in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    // Overwrites files with the same relative path under the root; files not in
                    // the zip are left alone.
                    File.Copy(newPath, newPath.Replace(dir, root), true);
                }
            }

            return id;
        }

    }
}
