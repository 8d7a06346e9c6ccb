/*
 * Lets users upload a CSV or Excel file, preview its contents, and save it as a file-based data
 * source. UploadFiles stores the multipart upload under App_Data and returns the generated short
 * file name with either sheet names or a CSV preview. The client later sends that short name back
 * to Data or Save, and getPath turns it into a full path again. Save creates or updates the
 * tbl_DataSources row inside one transaction, loads the file into a database table through
 * FileSchema, registers the table with OLAP and assigns role actions. Sample reads rows back from
 * that table, and FileDatasourceDetail is the KeepHistory flag stored as JSON in the row's Detail
 * column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Http.Headers;
using System.Diagnostics;
using BLL;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.OLAP;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using static Web.WebApiConfig;
using Helper = BLL.Process.DataSource.Helper;

namespace Web.api
{
    public class ExcelController : ApiController
    {
        /// <summary>
        /// Upload fields: the generated short file name, the sheet, the source type, and the ACE
        /// OLE DB provider version, which defaults to 12.
        /// </summary>
        public class UpModel
        {
            public string savedFileName { get; set; }
            public string sheetName { get; set; }
            public string type { get; set; }
            public string aceProvider { get; set; } = "12";
        }


        /// <summary>
        /// The form field type picks the branch. XLS returns sheet names, CSV returns a parsed
        /// preview of the first 500 lines, and any other value falls through to an empty OK result.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
		public async Task<IHttpActionResult> UploadFiles()
        {


            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceAdd, User.Identity.Name, LogManager.GetRouteInfo(this));
            string type = HttpContext.Current.Request.Form["type"];
            string aceProvider = HttpContext.Current.Request.Form["aceProvider"];
            // The version is spliced into the provider name, so anything that is not purely digits
            // falls back to 12. For example, "16" gives Microsoft.ACE.OLEDB.16.0. The empty check
            // must come first because All is true for an empty string.
            if (string.IsNullOrEmpty(aceProvider) || !aceProvider.All(char.IsDigit))
                aceProvider = "12";
            string tmp = Path.Combine(StaticSettings.ServerRootPath, "tmp");
            if (!Directory.Exists(tmp))
            {
                Directory.CreateDirectory(tmp);
            }

            var httpRequest = Request;
            // Only multipart bodies are accepted; any other body gets 415 Unsupported Media Type.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);

            }

            // The provider writes each uploaded part into App_Data under a generated name, not
            // under the client's file name. LocalFileName later gives that path.
            var provider =
                new MultipartFormDataStreamProvider(
                    HttpContext.Current.Server.MapPath("~/App_Data"));

            if (!File.Exists(HttpContext.Current.Server.MapPath("~/App_Data")))
            {
                Directory.CreateDirectory(HttpContext.Current.Server.MapPath("~/App_Data"));
            }

            var result = await Request.Content.ReadAsMultipartAsync(provider);

            //access files
            var file = result.FileData.First();
            // Only the first file part is used, and First throws if there is none. The client file
            // name arrives quoted in Content-Disposition, so the quotes are stripped before its
            // extension is read.
            string name = file.Headers.ContentDisposition.FileName.Replace("\"", "").Trim();

            // The check ignores case. A name without an extension gives an empty string and is
            // rejected.
            string extension = Path.GetExtension(name)?.ToLower() ?? "";
            if (!extension.Equals(".csv") && !extension.Equals(".xls") && !extension.Equals(".xlsx"))
                throw new UserErrorException("تنها فایل‌هایی با پسوندهای زیر مجاز به آپلود هستند csv - xls - xlsx");

            var localFilePath = file.LocalFileName;
            // shortName is just the generated name. The client echoes it back as file or
            // savedFileName, and getPath joins it to App_Data again.
            string shortName = Path.GetFileName(localFilePath);
            if (type.Equals("XLS"))
            {
                // In the XLS branch a .csv file is not thrown as an error; it is answered with an
                // err payload.
                if (Path.GetExtension(name).ToLower() != ".xls" &&
                    Path.GetExtension(name).ToLower() != ".xlsx")
                {
                    return Ok("{err : invalidFileType}");
                }
                // HDR=YES makes the first sheet row the column headers. Excel 8.0 properties are
                // used for .xls and Excel 12.0 Xml for .xlsx.
                string connection = "Provider=Microsoft.ACE.OLEDB." + aceProvider + ".0;";
                if (Path.GetExtension(name).ToLower() == ".xls")
                {
                    connection = connection + "Extended Properties='Excel 8.0;HDR=YES';Data Source=" + localFilePath + ";";
                }
                else if (Path.GetExtension(name).ToLower() == ".xlsx")
                {
                    connection = connection + "Extended Properties='Excel 12.0 Xml;HDR=YES';Data Source=" + localFilePath + ";";
                }

                var con = new System.Data.OleDb.OleDbConnection(connection);
                con.Open();
                // The Tables schema rowset lists each worksheet as a table name such as Sheet1$ or
                // 'My Sheet$'. Removing the $ and the quotes leaves the plain sheet name.
                var dt = con.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, null);
                var listSheetNames = new List<string>();
                foreach (System.Data.DataRow r in dt.Rows)
                    listSheetNames.Add(r["TABLE_NAME"].ToString().Replace("$", "").Replace("'", ""));
                con.Close();

                return Ok(new
                {
                    sheets = listSheetNames,
                    localFileName = shortName,
                    originalFileName = name,
                });
            }

            if (type.Equals("CSV"))
            {
                int count = 0;
                var reader = new StreamReader(localFilePath);
                System.Text.StringBuilder csvFile = new System.Text.StringBuilder();
                string line;
                // ReadLine runs before the count test, so once 500 lines are stored a 501st line
                // is read but not appended. The preview therefore holds at most 500 newline-joined
                // lines.
                while ((line = reader.ReadLine()) != null && count < 500)
                {
                    csvFile.Append(line + Environment.NewLine);
                    count++;
                }

                reader.Close();
                // The whole capped text goes to GetListOfCsvString as one string, and its result
                // is returned with both file names.
                var res = DataSources.GetListOfCsvString(csvFile.ToString());

                return Ok(new
                {
                    result = res,
                    localFileName = shortName,
                    originalFileName = name,
                });
            }

            return Ok("");
        }

        string getPath(string name)
        {
            // Path.GetFileName drops any directory part sent by the client, so "..\\x\\a.tmp" maps
            // to App_Data\\a.tmp. An empty name gives the App_Data folder path itself, so the
            // result is never empty.
            return Path.Combine(HttpContext.Current.Server.MapPath("~/App_Data"), Path.GetFileName(name));
        }

        /// <summary>
        /// Previews up to 200 rows of the named sheet from an uploaded file, resolving the short
        /// name through getPath. The original file name is passed through to DataSources as name.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Data(string sheetName = "", string AceProvider = "12",
            string file = "", string name = "")
        {
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceAdd, User.Identity.Name, LogManager.GetRouteInfo(this));
            var res = DataSources.getListOfExcelSheet(getPath(file), sheetName, 200, AceProvider, name);
            return Ok(res);
        }



        /// <summary>
        /// Requires View permission on data source id. It then reads up to 500 rows from the table
        /// backing that source.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Sample(int id)
        {
            Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, id, (int)Permissions.PermissionType.View, User.Identity.Name, LogManager.GetRouteInfo(this));
            var db = new DashboardAppDataEntities();
            var ds = db.tbl_DataSources.Find(id);
            // The table name comes from the stored row and is wrapped in brackets.
            string query = $"SELECT * FROM [{ds.TableName}]";

            var res = DataSources.GetTableResultOfQuery(db.Database.Connection.ConnectionString, query,
                          User.Identity.Name, true, 500, false, "", "");
            var metaInfo = FileDatasourceDetail.Decode(ds.Detail);
            // When history is kept, the last four cells of each row are dropped, so a row of 10
            // values returns its first 6. Each row of res is treated as a list of cells.
            if (metaInfo?.KeepHistory ?? false)
            {
                res = res.Select(m => m.Take(m.Count - 4).ToList()).ToList();
            }

            return Ok(res);
        }


        /// <summary>
        /// Request body for Save. Id stays -1 for a new source, savedFileName is the short name
        /// returned by UploadFiles, and type is handed to FileSchema with the sheet and provider.
        /// </summary>
        public class Model
        {
            public string SheetName { get; set; } = "";
            public string type { get; set; }
            public string filename { get; set; } = "";
            public string savedFileName { get; set; } = "";
            public int? PackageId { get; set; }
            public int Id { get; set; } = -1;
            public string DataSourceName { get; set; }
            public int ModelType { get; set; }
            public List<string> RolesActions { get; set; }
            public string AceProvider { get; set; } = "12";
            public bool KeepHistory { get; set; }
            public DatasourceMetainfo metainfo { get; set; }
        }

        /// <summary>
        /// Shape of the JSON kept in tbl_DataSources.Detail. Encode writes it out and Decode reads
        /// it back.
        /// </summary>
        public class FileDatasourceDetail
        {
            public bool KeepHistory { get; set; }
            public string Encode()
            {
                return JsonConvert.SerializeObject(this);
            }

            /// <summary>
            /// Returns null for empty or unparseable text, so callers use null-aware checks. For
            /// example, "{\"KeepHistory\":true}" gives KeepHistory true, while "abc" gives null.
            /// </summary>
            public static FileDatasourceDetail Decode(string i)
            {
                if (string.IsNullOrEmpty(i))
                    return null;
                try
                {
                    return JsonConvert.DeserializeObject<FileDatasourceDetail>(i);
                }
                catch (Exception err)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Validates the request, then creates or updates the row, extracts the schema, loads the
        /// table and commits inside one transaction. Any exception that escapes is wrapped in
        /// UserErrorException by the outer catch.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<IHttpActionResult> Save(Model model)
        {
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            string oldName = "";
            try
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                object FilePath = getPath(model.savedFileName);
                var type = model.type;
                if ((FilePath == null || string.IsNullOrEmpty(FilePath.ToString())))
                {
                    if (model.Id == 0)
                    {
                        throw new UserErrorException("ابتدا باید فایل را آپلود نمایید");
                    }
                }

                // A missing metainfo is replaced with an empty one before validation. Invalid
                // metadata stops the save before any database work.
                model.metainfo = model.metainfo ?? new DatasourceMetainfo();
                var metainfovalidation = model.metainfo.isValide();
                if (!metainfovalidation.IsValid)
                    throw new UserErrorException(metainfovalidation.Message);
                var db = new DashboardAppDataEntities();
                // The user is matched by name ignoring case. user.Id becomes the owner of a new
                // source and is also passed to FileSchema and used in the ownership check.
                var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower()))
                    .FirstOrDefault();
                using (var trans = db.Database.BeginTransaction())
                {
                    tbl_DataSources ds;
                    // An edit needs both the DataSourceEdit function and Edit right on this
                    // source. Lacking the object right returns issuccess false instead of
                    // throwing. oldName is kept for the log.
                    if (model.Id > 0)
                    {
                        Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceEdit, User.Identity.Name, LogManager.GetRouteInfo(this));
                        if (!Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.DataSource, model.Id, (int)Permissions.PermissionType.Edit, User.Identity.Name))
                        {
                            return Ok(new
                            {
                                issuccess = false,
                                message = "شما مجوز ویرایش این  منبع داده را ندارید",
                            });
                        }
                        ds = db.tbl_DataSources.Find(model.Id);
                        oldName = ds.Name;
                        ds.Name = model.DataSourceName;
                        ds.MetaInfo = model.metainfo.Encode();
                        ds.ModelType = model.ModelType;
                    }
                    else
                    {
                        // Any Id not above zero, including the default -1, creates a new File-type
                        // row with an empty schema and AutoReresh set to int.MaxValue.
                        Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.DataSourceAdd, User.Identity.Name, LogManager.GetRouteInfo(this));
                        ds = new tbl_DataSources();
                        ds.Owner = user.Id;
                        ds.Name = model.DataSourceName;
                        ds.ModelType = model.ModelType;
                        ds.MetaInfo = model.metainfo.Encode();
                        ds.Type = (int)Structure.DataSourceType.File;
                        ds.Schema = "";
                        ds.PackageId = model.PackageId;
                        ds.AutoReresh = int.MaxValue;
                        db.tbl_DataSources.Add(ds);
                    }
                    // For a new source Detail is still empty, so oldDetail is null and this check
                    // is skipped.
                    var oldDetail = FileDatasourceDetail.Decode(ds.Detail);
                    // Turning KeepHistory off on a source that had it on requires
                    // DataSourceHistory permission. The transaction is rolled back before the
                    // error is thrown.
                    if ((oldDetail?.KeepHistory == true) &&
                        !model.KeepHistory && !Permissions.HasFunctionalPermission((int)FunctionalPermission.DataSourceHistory, user.Username))
                    {
                        trans.Rollback();
                        throw new UserErrorException("تنها مدیریت اجازه لغو ذخیره تاریخه تغییرات را دارد");
                    }
                    var newDetail = new FileDatasourceDetail()
                    {
                        KeepHistory = model.KeepHistory
                    };
                    ds.Detail = newDetail.Encode();
                    // The sign is computed again after each SaveChanges, so it is taken over the
                    // saved entity; for a new row, SaveChanges is what sets the Id.
                    ds.Sign = Integrity.Instance.CalcSign(ds);
                    // Without a saved file name or type only the metadata changes: the row is
                    // saved, re-signed, committed and registered with OLAP, and the table data is
                    // left as it is.
                    if (string.IsNullOrEmpty(model.savedFileName) || type == null)
                    {
                        db.SaveChanges();
                        ds.Sign = Integrity.Instance.CalcSign(ds);
                        db.SaveChanges();
                        trans.Commit();
                        OlapHelper.AddTableWithProcess(db, ds, routeInfo);
                    }
                    else
                    {

                        // FileSchema reads the uploaded file. The DataTable from GetSchema is
                        // written as XML into the Schema column.
                        FileSchema fileSchema = new FileSchema(FilePath, type, model.filename, model.SheetName,
                            true, user.Id, model.KeepHistory, model.AceProvider);
                        var dt = await fileSchema.GetSchema();

                        var sw = new System.IO.StringWriter();
                        dt.WriteXml(sw);

                        ds.Schema = sw.GetStringBuilder().ToString();
                        ds.LastRefresh= DateTime.Now;
                        // Cached query results for this source are cleared because its table
                        // contents are about to be replaced.
                        QueryCache.ClearCache(ds.Id);
                        string tableName = ds.TableName;
                        // An existing source keeps its table name, so a reload targets the same
                        // table. A new source gets a random name that is saved with the row.
                        if (string.IsNullOrEmpty(tableName))
                        {
                            tableName = Helper.GetRandomTableName();
                            ds.TableName = tableName;
                        }
                        db.SaveChanges();
                        ds.Sign = Integrity.Instance.CalcSign(ds);
                        db.SaveChanges();
                        try
                        {
                            // The table is created and filled before the commit, so a failed load
                            // can still roll back the row changes.
                            await fileSchema.CreateTableAndSaveData(tableName, routeInfo);
                            trans.Commit();

                            try
                            {
                                OlapHelper.AddTableWithProcess(db, ds, routeInfo);
                            }
                            catch (Exception olapErr)
                            {
                                throw olapErr;
                            }
                        }
                        catch (InvalidOperationException e2)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            throw new UserErrorException(
                                "فایلی که آپلود کرده‌اید با فایل قبلی ذخیره شده قالب یکسانی ندارد و ستون‌های این دو فایل مشابه نیست");
                        }
                        catch (Exception e2)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                            throw new UserErrorException(e2);
                        }

                        try
                        {
                            // The uploaded file is deleted only after a successful load. A failed
                            // delete is logged and does not fail the save.
                            System.IO.File.Delete(FilePath.ToString());

                        }
                        catch (Exception err3)
                        {
                            BLL.Process.Debugger.LogException(err3);
                        }
                    }

                    // Role actions are assigned when the user owns the edited source, holds
                    // Users_ChangeData, or the request is for a new source with the default Id -1.
                    // For a new source the owner count is always zero, so the -1 test covers that
                    // case.
                    if (db.tbl_DataSources.Count(m => m.Id == model.Id && m.Owner == user.Id) > 0 ||
                        Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name) ||
                        model.Id == -1)
                    {
                        Permissions.AddRoleActios(model.RolesActions, (int)ds.Id, (int)Structure.ModulesProccessConstants.Datasources);
                    }


                }

                // Logs whether this was an edit or a new source, the elapsed milliseconds and both
                // names. For a new source, model.Id is still the request value, so the column
                // cache reset below uses that value rather than the new row's Id.
                await LogManager.Instance.Log(this, "Datasources", model.Id > 0 ? "Edit" : "New", "Ok", 
                    model.DataSourceName + " - file",
                    JsonConvert.SerializeObject(new
                    {
                        type = "file", tims = timer.ElapsedMilliseconds , newName = model.DataSourceName , oldName=oldName
                    }));
                DatasourceColumns.Instance.Reset(model.Id);
                return Ok(new
                {
                    issuccess = true
                });
            }
            catch (Exception creatingTblEx)
            {
                // Every failure, including permission exceptions and the user errors thrown above,
                // leaves the action wrapped once more in UserErrorException.
                throw new UserErrorException(creatingTblEx);
            }
        }
    }
}
