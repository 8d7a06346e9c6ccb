/*
 * Uploads a CSV or Excel file, previews it, and saves it as a file-backed data source. UploadFiles
 * writes the file under ~/tmp and puts its path and type in session. For Excel it returns the
 * sheet names; for CSV it returns the parsed first lines. Data then reads rows of a chosen sheet
 * from that session path. Save takes the session entries, updates or creates the tbl_DataSources
 * row in a transaction, builds the schema and table from the file, and then grants role actions.
 * Index serves the edit form, and Sample previews rows of an existing source's stored table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BLL.Log;
using BLL.Process;
using System.Text;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Process.DataProvider.DTO;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using System.Diagnostics;
using EDMs;
using System.Data.Entity;
using System.Xml;
using System.Threading.Tasks;

namespace Web.Areas.Moderation.Controllers
{
	public class ExcelController : Controller
	{

		// GET: Moderation/Excel
		[LogAttribute]
		public ActionResult Index(int? PackageId, int Id = -1)
		{
			// The route info is passed to the permission checks that throw, so a denied request
			// fails with this route attached.
			var routeInfo = LogManager.GetRouteInfo(this);

			ViewBag.Id = Id;
			tbl_DataSources target = null;
			EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
			// Id -1 means a new source, which needs only the create function permission; an
			// existing Id needs Modify permission on that object.
			if (Id != -1)
			{
				Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, Id, (int)Permissions.Action.Modify, User.Identity.Name, routeInfo);
				target = db.tbl_DataSources.Find(Id);
				ViewBag.Permissions = db.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == (int)BLL.Dashboard.ObjectType.DataSource);
				// The username is matched case-insensitively by lowering both sides.
				var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
				ViewBag.IsOwner = db.tbl_DataSources.Where(m => m.Id == Id && m.Owner == user.Id).Count() > 0;
				ViewBag.HasGrantPermission = Permissions.HasFunctionalPermission((int)Permissions.Function.ModeratorDataSources, User.Identity.Name);
			}
			else
			{
				Permissions.HasFunctionalPermissionWithException((int)Permissions.Function.CreateNewDataSource, User.Identity.Name, routeInfo);
			}

			ViewBag.PackageId = PackageId;
			ViewBag.Roles = db.security_Roles;
			// For a new source, target stays null, so the view gets no model.
			return View(target);
		}

		/// <summary>
		/// Serialized as JSON into tbl_DataSources.Detail; KeepHistory is its only field.
		/// </summary>
		public class FileDatasourceDetail
		{
			public bool KeepHistory { get; set; }

			public string Encode()
			{
				return Newtonsoft.Json.JsonConvert.SerializeObject(this);
			}

			/// <summary>
			/// Returns null for empty input or malformed JSON instead of throwing, so callers use
			/// ?. and fall back to false.
			/// </summary>
			public static FileDatasourceDetail Decode(string i)
			{
				if (string.IsNullOrEmpty(i))
					return null;
				try
				{
					return Newtonsoft.Json.JsonConvert.DeserializeObject<FileDatasourceDetail>(i);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		[LogAttribute, HttpPost]
		public ActionResult UploadFiles(string type = "", string aceProvider = "12")
		{
			Permissions.HasFunctionalPermissionWithException((int)Permissions.Function.CreateNewDataSource, User.Identity.Name, LogManager.GetRouteInfo(this));
			// Only the first posted file is read, and an empty file returns empty content before
			// anything is written.
			var file = Request.Files[0];
			if (file.ContentLength == 0)
				return Content("");
			// The extension is lowercased, so "DATA.XLSX" passes the check.
			string fileType = Path.GetExtension(file?.FileName)?.ToLower() ?? "";
			if (fileType != ".csv" && fileType != ".xls" && fileType != ".xlsx")
				throw new UserErrorException("تنها فایل‌هایی با پسوندهای زیر مجاز به آپلود هستند csv - xls - xlsx");
			string path = Server.MapPath("~/tmp");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			// The saved name is the username, a dash and the uploaded name, for example
			// "ali-data.xlsx" in ~/tmp, so the same user uploading the same name gets the same
			// path.
			string savedFileName = Path.Combine(path, Path.GetFileName(User.Identity.Name + "-" + file.FileName));
			// Data and Save read these session keys, so an upload must come before either of them.
			Session.Add("savedFileName", savedFileName);
			Session.Add("savedFileType", type);
			file.SaveAs(savedFileName);



			// The type argument is compared case-sensitively with "XLS" and "CSV"; any other value
			// keeps the saved file and returns an empty JSON string.
			if (type.Equals("XLS"))
			{
				string ext = Path.GetExtension(file.FileName).ToLower();
				if (ext != ".xls" && ext != ".xlsx")
					return Content("{err : invalidFileType}");

				// With aceProvider "12" the provider becomes "Microsoft.ACE.OLEDB.12.0";
				// AceVersion throws on anything that is not all digits.
				var connBuilder = new OleDbConnectionStringBuilder
				{
					Provider = $"Microsoft.ACE.OLEDB.{AceVersion(aceProvider)}.0",
					DataSource = savedFileName
				};
				// HDR=YES makes the first sheet row the column names; .xls and .xlsx need
				// different Excel property strings.
				if (Path.GetExtension(file.FileName).ToLower() == ".xls")
					connBuilder["Extended Properties"] = "Excel 8.0;HDR=YES";
				else if (Path.GetExtension(file.FileName).ToLower() == ".xlsx")
					connBuilder["Extended Properties"] = "Excel 12.0 Xml;HDR=YES";

				var conn = new OleDbConnection(connBuilder.ConnectionString);
				conn.Open();

				var dt = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

				var listSheet = new List<string>();
				foreach (DataRow drSheet in dt.Rows)
				{
					// ACE reports a sheet as "Sheet1$", or quoted when its name has spaces;
					// stripping $ and quotes leaves the bare sheet name for the client.
					listSheet.Add(drSheet["TABLE_NAME"].ToString().Replace("$", "").Replace("'", ""));
				}
				conn.Close();
				return Json(listSheet, JsonRequestBehavior.AllowGet);
			}
			else if (type.Equals("CSV"))
			{
				var length = 0;
				string line;
				StreamReader reader = new StreamReader(savedFileName);
				StringBuilder fileContent = new StringBuilder();
				// ReadLine runs before the count test, so at most 500 lines are kept; a 501st line
				// is read and dropped.
				while ((line = reader.ReadLine()) != null && length < 500)
				{
					fileContent.Append(line + System.Environment.NewLine);
					length++;
				}
				reader.Close();
				var data = DataSources.GetListOfCsvString(fileContent.ToString());
				return Json(data, JsonRequestBehavior.AllowGet);
			}
			return Json("", JsonRequestBehavior.AllowGet);
		}
		/// <summary>
		/// Get list of rows of a sheet of the uploaded excel file
		/// </summary>
		[LogAttribute]
		public ActionResult Data(string sheetName = "", string AceProvider = "12")
		{
			Permissions.HasFunctionalPermissionWithException((int)Permissions.Function.CreateNewDataSource, User.Identity.Name, LogManager.GetRouteInfo(this));
			// Reads at most 200 rows of the named sheet from the path UploadFiles stored; with no
			// prior upload the session value is null.
			var excelData = DataSources.getListOfExcelSheet(Session["savedFileName"].ToString(), sheetName, 200, AceVersion(AceProvider));
			return Json(excelData, JsonRequestBehavior.AllowGet);

		}

		/// <summary>
		/// Accepts only a non-empty run of the digits 0 to 9: "12" passes, while "12.0" or ""
		/// throws UserErrorException.
		/// </summary>
		private static string AceVersion(string aceProvider)
		{
			if (string.IsNullOrEmpty(aceProvider) || !aceProvider.All(c => c >= '0' && c <= '9'))
				throw new UserErrorException("نسخه ارائه‌دهنده نامعتبر است");
			return aceProvider;
		}


		[LogAttribute]
		public ActionResult Sample(int id)
		{
			// Previewing needs only View permission on the data source.
			Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, id, (int)Permissions.PermissionType.View, User.Identity.Name, LogManager.GetRouteInfo(this));
			EDMs.DashboardAppDataEntities dc = new EDMs.DashboardAppDataEntities();

			var dataSource = dc.tbl_DataSources.Find(id);

			var query = $@"SELECT * FROM [{dataSource.TableName}]";
			var sampleLines = DataSources.GetTableResultOfQuery(dc.Database.Connection.ConnectionString, query, User.Identity.Name, true, 500, false, "", "", false);
			var keepHistory = FileDatasourceDetail.Decode(dataSource.Detail)?.KeepHistory ?? false;
			// For sources that keep history, the last four values of each row are cut from the
			// preview; a row shorter than four becomes empty.
			if (keepHistory)
				sampleLines = sampleLines.Select(m => m.Take(m.Count - 4).ToList()).ToList();


			return Json(sampleLines, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Posted body of Save; Id keeps its default -1 when the form is for a new source.
		/// </summary>
		public class Model
		{
			public int Id { get; set; } = -1;
			public string SheetName { get; set; } = "";
			public int? PackageId { get; set; }
			public string DataSourceName { get; set; }

			public int ModelType { get; set; }
			public string AceProvider { get; set; } = "12";

			public List<string> RolesActions { get; set; }

			public bool KeepHistory { get; set; }

			public DatasourceMetainfo metainfo { get; set; }
		}


		[LogAttribute, HttpPost, MvcApplication.ValidateAntiForgeryHeader]
		public async Task<ActionResult> Save(Model model)
		{

			var timer = Stopwatch.StartNew();
			string oldName = "";
			try
			{
				var routeInfo = LogManager.GetRouteInfo(this);
				var FilePath = Session["savedFileName"];
				var FileType = Session["savedFileType"];

				// The entries are removed before any checks, so one upload serves one Save attempt
				// and a failed save needs a new upload.
				Session.Remove("savedFileName");
				Session.Remove("savedFileType");

				// A new source (Id 0, or the default -1) needs an uploaded file.
				if ((FilePath == null || string.IsNullOrEmpty(FilePath.ToString())) && model.Id <= 0)
				{
					throw new UserErrorException("ابتدا باید فایل را آپلود نمایید");
				}

				// A missing metainfo is replaced with an empty one, so validation still runs.
				model.metainfo = model.metainfo ?? new DatasourceMetainfo();

				var metaInfoValidationResult = model.metainfo.isValide();
				if (!metaInfoValidationResult.IsValid)
					throw new UserErrorException(metaInfoValidationResult.Message);

				EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();


				//this line should be executed here due to deadlock
				var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();

				using (var trans = db.Database.BeginTransaction())
				{

					tbl_DataSources ds;
					// Editing needs both the ModifyDataSource function and Modify on this object;
					// the second check returns a JSON failure instead of throwing.
					if (model.Id > 0)
					{
						Permissions.HasFunctionalPermissionWithException((int)Permissions.Function.ModifyDataSource, User.Identity.Name, LogManager.GetRouteInfo(this));
						if (!Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.DataSource, model.Id, (int)Permissions.Action.Modify, User.Identity.Name, null))
							return Json(Tuple.Create(false, "شما مجوز ویرایش این  منبع داده را ندارید"), JsonRequestBehavior.AllowGet);

						ds = db.tbl_DataSources.Find(model.Id);
						// The previous name is kept only for the log entry written after the save.
						oldName = ds.Name;
						ds.Name = model.DataSourceName;

						ds.MetaInfo = model.metainfo.Encode();

						ds.ModelType = model.ModelType;
					}
					else
					{
						Permissions.HasFunctionalPermissionWithException((int)Permissions.Function.CreateNewDataSource, User.Identity.Name, LogManager.GetRouteInfo(this));
						// A new record starts with an empty Schema, which the file branch fills
						// in.
						ds = new tbl_DataSources
						{
							Owner = user.Id,
							Name = model.DataSourceName,
							ModelType = model.ModelType,
							MetaInfo = model.metainfo.Encode(),
							Type = (int)DataSourceType.File,
							Schema = "",
							PackageId = model.PackageId,
							AutoReresh = int.MaxValue//so big :|
						};
						db.tbl_DataSources.Add(ds);
					}

					// A new record has no Detail, so Decode gives null and the history check is
					// skipped.
					var datasourceDetail = FileDatasourceDetail.Decode(ds.Detail);
					// Switching KeepHistory off on a source that had it needs the
					// DeleteModifyHistory function; otherwise the transaction is rolled back.
					if (datasourceDetail?.KeepHistory == true && !model.KeepHistory && !Permissions.HasFunctionalPermission((int)Permissions.Function.DeleteModifyHistory, user.Username))
					{
						trans.Rollback();
						throw new UserErrorException("تنها مدیریت اجازه لغو ذخیره تاریخه تغییرات را دارد");
					}

					ds.Detail = new FileDatasourceDetail { KeepHistory = model.KeepHistory }.Encode();

					ds.Sign = Integrity.Instance.CalcSign(ds);

					// Without a file in session, only the metadata is saved and committed before
					// the OLAP table is added.
					if (FilePath == null || FileType == null)
					{
						db.SaveChanges();
						ds.Sign = Integrity.Instance.CalcSign(ds);
						db.SaveChanges();
						trans.Commit();

						OlapHelper.AddTableWithProcess(ds, routeInfo);

					}
					else
					{
						var fileSchema = new FileSchema(FilePath, FileType, model.SheetName, true, user.Id, model.KeepHistory, AceVersion(model.AceProvider));

						var schema = await fileSchema.GetSchema();
						var st = new System.IO.StringWriter();
						// The schema is stored on the record as its XML text.
						schema.WriteXml(st);
						ds.Schema = st.GetStringBuilder().ToString();

						ds.LastRefresh = DateTime.Now;
						QueryCache.ClearCache(ds.Id);
						var tableName = ds.TableName;

						// A table name is generated only once, so a re-upload loads data into the
						// same table.
						if (string.IsNullOrEmpty(tableName))
						{
							tableName = BLL.Process.DataSource.Helper.GetRandomTableName();

							ds.TableName = tableName;
						}

						db.SaveChanges();
						ds.Sign = Integrity.Instance.CalcSign(ds);
						//notice! do it twice for predicting infinite state between data integrity and saving file schema
						db.SaveChanges();
						//----------------------------------------------
						try
						{
							// The table is created and filled before Commit, so any failure here
							// rolls back the record changes too.
							await fileSchema.CreateTableAndSaveData(tableName, routeInfo);
							trans.Commit();

							try
							{
								// Errors from OLAP registration are ignored here, because the
								// commit has already happened.
								OlapHelper.AddTableWithProcess(ds, routeInfo);
							}
							catch (Exception)
							{
							}
						}
						catch (InvalidOperationException invalidOpEx)
						{
							trans.Rollback();
							throw new UserErrorException(@"فایلی که آپلود کرده‌اید با فایل قبلی ذخیره شده قالب یکسانی ندارد و ستون‌های این دو فایل مشابه نیست");
						}
						catch (Exception x)
						{
							trans.Rollback();
							throw new UserErrorException(x);
						}



						try
						{
							// The temp file is removed only after a successful load; a failed
							// delete is logged and the save still succeeds.
							System.IO.File.Delete(FilePath.ToString());
						}
						catch (Exception ex)
						{
							BLL.Process.Debugger.LogException(ex, true, null);
						}

					}

					// Ownership is checked with model.Id, which matches no row when the source is
					// new; the -1 clause lets the creator assign roles.
					var isOwner = db.tbl_DataSources.Where(m => m.Id == model.Id && m.Owner == user.Id).Count() > 0;
					var HasGrantPermission = Permissions.HasFunctionalPermission((int)Permissions.Function.ModeratorDataSources, User.Identity.Name);
					if (isOwner || HasGrantPermission || model.Id == -1)
					{
						Permissions.AddRoleActios(model.RolesActions, (int)ds.Id, (int)BLL.Dashboard.ObjectType.DataSource);
					}

				}


				// The log marks the action as Edit or New and records the elapsed milliseconds and
				// both names.
				await LogManager.Instance.LogAsync(this, "Datasources", model.Id > 0 ? "Edit" : "New", "Ok",
															  model.DataSourceName + " - file",
															  Newtonsoft.Json.JsonConvert.SerializeObject(Tuple.Create("file", timer.ElapsedMilliseconds, model.DataSourceName, oldName)));

				DatasourceColumns.Instance.Reset(model.Id);
				return Json(Tuple.Create(true));
			}
			catch (Exception ex)
			{
				// Every failure, including errors that are already UserErrorException, is wrapped
				// again before it reaches the caller.
				throw new UserErrorException(ex);

			}

		}

	}
}
