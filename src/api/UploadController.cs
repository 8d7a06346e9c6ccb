/*
 * Handles file uploads and downloads for the dashboard's forms and its picture store. PostFile
 * reads a multipart request into App_Data and finds the target form control from the posted id and
 * name. It turns that control's accept list into allowed extension labels, then rejects the
 * request unless each saved file's leading bytes match a prefix in exts, checked through
 * CheckFileExtension. Stored files are served from tbl_Files by id (Get, GetPic) or from App_Data
 * by name. uploadImage, getImageList and removeImage manage tbl_Files rows, and every action
 * except GetPic first runs a functional permission check that throws on failure.
 */
using BLL.Config;
using BLL.Forms;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Web.api;

namespace Web.api
{
    public partial class UploadController : ApiController
    {
        /// <summary>
        /// Request body for uploadImage; data carries the base64 text handed to
        /// FileHelper.saveFileFromBase64.
        /// </summary>
        public class Model
        {
            public string data { get; set; }
        }


        /// <summary>
        /// Signature table for CheckFileExtension: each entry pairs extension labels with hex
        /// prefixes that a file's leading bytes must start with. Each head is used as a regular
        /// expression against lowercase hex, so regex syntax inside an entry takes effect: leading
        /// dots match any hex digit, and an entry ending in $ must cover the whole header string.
        /// The declared length 15 must equal the number of entries or the initializer does not
        /// compile.
        /// </summary>
        static ExtInfo[] exts = new ExtInfo[15]
        {
            new ExtInfo
            {
                types = new string[]{ "png" },
                head = new string[]{ "89504e470d0a1a0a" }
            },
            new ExtInfo
            {
                types = new string[]{ "pdf" },
                head = new string[]{ "25504446" }
            },
            new ExtInfo
            {
                types = new string[]{ "zip" },
                head = new string[]{ "504b0304" }
            },
            new ExtInfo
            {
                types = new string[]{ "docx", "pptx", "xlsx" },
                head = new string[]{ "504b030414000600" }
            },
            new ExtInfo
            {
                types = new string[]{ "txt" },
                head = new string[]{ "efbbbf", "fffe","feff", "fffe0000", "0000feff", "0efeff", "(0[9ad]|[2-7][0-9a-f]|[89a-f][0-9a-f])+$" }
            },
            new ExtInfo
            {
                types = new string[]{ "doc", "xls", "ppt", "msi", "msg" },
                head = new string[]{ "d0cf11e0a1b11ae1" }
            },
            new ExtInfo
            {
                types = new string[]{ "7z" },
                head = new string[]{ "377abcaf271c" }
            },
            new ExtInfo
            {
                types = new string[]{ "m2p", "vob", "mpg", "mpeg" },
                head = new string[]{ "000001ba", "000001b3" }
            },
            new ExtInfo
            {
                types = new string[]{ "mp4" },
                head = new string[]{ "........6674797069736f6d" }
            },
            new ExtInfo
            {
                types = new string[]{ "gif" },
                head = new string[]{ "474946383761", "474946383961" }
            },
            new ExtInfo
            {
                types = new string[]{ "jpg", "jpeg" },
                head = new string[]{ "ffd8ffdb", "ffd8ffe000104a4649460001", "ffd8ffee", "ffd8ffe1", "ffd8ffe0" }
            },
            new ExtInfo
            {
                types = new string[]{ "rar" },
                head = new string[]{ "526172211a0700", "526172211a070100" }
            },
            new ExtInfo
            {
                types = new string[]{ "mp3" },
                head = new string[]{ "494433", "fffb", "fff3", "fff2" }
            },
            new ExtInfo
            {
                types = new string[]{ "mkv" },
                head = new string[]{ "1a45dfa3" }
            },
            new ExtInfo
            {
                types = new string[]{ "xml" },
                head = new string[]{ "3c3f786d6c20", "3c003f0078006d006c0020", "003c003f0078006d006c0020" , "3c0000003f000000780000006d0000006c00000020000000", "0000003c0000003f000000780000006d0000006c00000020", "4c6fa7949340" }
            },
        };

        /// <summary>
        /// One signature entry; a header matching any of its heads is accepted for every label in
        /// types.
        /// </summary>
        public class ExtInfo
        {
            public string[] types { get; set; }
            public string[] head { get; set; }
        }


        /// <summary>
        /// Saves every posted file first, then validates each one against the form field's accepted
        /// types. Any failure throws, so no names are returned, but files the provider already
        /// wrote to App_Data remain on disk.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async System.Threading.Tasks.Task<IHttpActionResult> PostFile()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            // Throws before any request content is read if the user fails the functional check for
            // these task types.
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalTaskType.UploadFile, (int)FunctionalTaskType.AddPictureInOtherParts }, User.Identity.Name, routeInfo);

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }


            // Uploaded parts are written under App_Data, and the directory is created on first
            // use.
            string root = HttpContext.Current.Server.MapPath("~/App_Data");

            if (!Directory.Exists(root))
                Directory.CreateDirectory(root);

            // The provider writes each file part under root with a generated local name; the
            // file-name part of that name is what the response returns and what Get(path, name)
            // later reads back.
            var provider = new MultipartFormDataStreamProvider(root);

            await Request.Content.ReadAsMultipartAsync(provider);

            // id must be the numeric form id, and name must be the control name inside that form's
            // stored definition.
            var id = provider.FormData[@"id"];
            var name = provider.FormData[@"name"];

            // One exception instance serves every rejection, so a bad id, a field without accept
            // settings and a mismatched file all produce the same user error.
            var extNotAllow = new UserErrorException("فایل با پسوند غیر مجاز");
            string[] accepts = null;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                int formId = 0;
                try
                {
                    // A missing or non-numeric id lands in the catch and is reported as the
                    // disallowed-extension error.
                    formId = int.Parse(id);
                }
                catch (Exception)
                {
                    throw extNotAllow;
                }
                // The form's Detail column holds its definition as JSON; it is parsed so the
                // control named in the request can be located.
                var formModel = JsonConvert.DeserializeObject<BLL.Forms.Model>(db.tbl_Forms.FirstOrDefault(f => f.Id == formId).Detail);

                var allControls = Tables.GetAllControls(formModel).ToList();
                var currentField = FormModelHelper.FindControl(allControls, name);

                // A control that is not found, or one without UI config, falls back to an empty
                // JSON object, which leaves accepts null and rejects the upload below.
                var uiConfigSerialized = currentField?.uiConfigSerialized ?? "{}";

                accepts = JsonConvert.DeserializeAnonymousType(uiConfigSerialized, new { accept = new string[0] })?.accept;
            }

            List<string> allowExts = new List<string>();

            if (accepts == null)
                throw extNotAllow;

            if (accepts.Contains("image/*")) allowExts.AddRange(new List<string> { "png", "jpg", "jpeg" });
            if (accepts.Contains("audio/*")) allowExts.AddRange(new List<string> { "mp3" });
            if (accepts.Contains("video/*")) allowExts.AddRange(new List<string> { "mp4", "mkv", "m2p", "vob", "mpg", "mpeg" });
            if (accepts.Contains(".pdf")) allowExts.AddRange(new List<string> { "pdf" });
            if (accepts.Contains(".doc")) allowExts.AddRange(new List<string> { "doc", "xls", "ppt", "msi", "msg", "xlsx" });
            if (accepts.Contains(".xlsx")) allowExts.AddRange(new List<string> { "docx", "pptx", "xlsx" });
            if (accepts.Contains(".zip")) allowExts.AddRange(new List<string> { "zip", "rar", "7z" });
            if (accepts.Contains(".txt")) allowExts.AddRange(new List<string> { "txt", "xml" });
            // "*" makes CheckFileExtension try every exts entry, but each file must still match
            // one of the signatures.
            if (accepts.Contains("*")) allowExts.AddRange(new List<string> { "*" });


            foreach (MultipartFileData fileData in provider.FileData)
            {
                // The whole saved file is read back from disk so its first bytes can be examined.
                var bytes = File.ReadAllBytes(fileData.LocalFileName);

                var skip = 0;
                var take = bytes.Length;

                // take is capped at 24, so at most the first 24 bytes (48 hex digits) form the
                // header; a 10-byte file gives a 20-digit header.
                if (bytes.Length > 24)
                {
                    skip = bytes.Length - 24;
                    take = 24;
                }

                var tail = bytes.Skip(skip).Take(take).ToArray();

                // BitConverter yields uppercase pairs joined by dashes, e.g. "AB-01" becomes
                // "AB01"; CheckFileExtension lowercases this before matching.
                var headerStr = BitConverter.ToString(bytes.Take(take).ToArray()).Replace("-", "");
                var tailStr = BitConverter.ToString(tail).Replace("-", "");

                // An empty file yields an empty header, which matches none of the current
                // signatures.
                if (!CheckFileExtension(headerStr, tailStr, allowExts))
                {
                    throw extNotAllow;
                }
            }

            // Each item pairs the generated storage name with the client's original file name,
            // with the quotes of the Content-Disposition value trimmed.
            return Ok(provider.FileData.Select(m =>
            {
                return new { name = Path.GetFileName(m.LocalFileName), realName = m.Headers.ContentDisposition.FileName.Trim('"') };
            }).ToList());
        }

        /// <summary>
        /// Selects the exts entries whose types intersect the allowed list, or all entries when the
        /// list holds "*". It returns true if the lowercased header matches any of their heads
        /// anchored at the start by "^(" + head + ")". For example, with list ["pdf"] only the pdf
        /// entry's head is tried, so a header starting with it passes and any other header fails.
        /// </summary>
        public static bool CheckFileExtension(string headerHex, string tailHex, List<string> list)
        {
            return exts.Where(m => m.types.Intersect(list.ToArray()).Any() || list.Contains("*")).SelectMany(m => m.head).Any(head =>
                System.Text.RegularExpressions.Regex.IsMatch(headerHex.ToLower(), "^(" + head + ")"));
        }

        /// <summary>
        /// Sends a tbl_Files row's stored bytes inline under its stored file name, after the
        /// UploadFile permission check.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalTaskType.UploadFile }, User.Identity.Name, routeInfo);

            using (var db = new DashboardAppDataEntities())
            {
                var file = db.tbl_Files.Find(id);

                var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(file.Data) };
                result.Content.Headers.ContentLength = file.Data.Length;
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    FileName = file.FileName
                };

                // Only these extensions get a specific content type, and everything else stays
                // application/octet-stream. The lookup uses the lowercased extension, so "A.PDF"
                // is served as application/pdf.
                var mimetypes = new Dictionary<string, string>
                {
                    { ".jpg","image/jpg" },
                    { ".png","image/png" },
                    { ".pdf","application/pdf" },
                    { ".mp3","audio/mpeg3" },
                    { ".mp4","video/mpeg3" },
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var ext = Path.GetExtension(file.FileName).ToLower();
                if (mimetypes.ContainsKey(ext))
                {
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue(mimetypes[ext]);
                }

                return result;
            }
        }

        /// <summary>
        /// Sends a file from App_Data as an attachment, offered for saving under the display name
        /// given in name.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get(string path, string name)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalTaskType.UploadFile, (int)FunctionalTaskType.AddPictureInOtherParts }, User.Identity.Name, routeInfo);

            string root = HttpContext.Current.Server.MapPath("~/App_Data");

            // Only the last segment of path is used, so a value like "x/abc" reads the file abc
            // directly under App_Data.
            var fileName = Path.GetFileName(path);


            var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(Path.Combine(root, fileName))) };
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = name
            };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return result;
        }

        /// <summary>
        /// Serves a stored file as an image with public caching. Type 1 rows, the type getImageList
        /// lists, are returned without a signed-in user. Other types throw unless the request has a
        /// non-empty user name.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetPic(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var file = db.tbl_Files.Find(id);
                if (file.Type != 1)
                {
                    if (string.IsNullOrEmpty(User?.Identity?.Name)) throw new Exception("access denied!");
                }
                var buffer = file.Data;

                var result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new ByteArrayContent(buffer);
                result.Content.Headers.ContentLength = buffer.Length;
                // The .jpg suffix and the image/jpg type are applied whatever format the stored
                // bytes are in.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    FileName = file.FileName + ".jpg"
                };

                result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");

                // Clients and proxies may cache the response for one day.
                result.Headers.CacheControl = new CacheControlHeaderValue
                {
                    Public = true,
                    MaxAge = new TimeSpan(1, 0, 0, 0)
                };

                return result;
            }
        }

        /// <summary>
        /// Saves the posted base64 data through FileHelper, passing 1 as the last argument, and
        /// returns the new row's Id.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public int uploadImage(Model model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalTaskType.PhotosPicture, (int)FunctionalTaskType.AddPictureInOtherParts }, User.Identity.Name, routeInfo);

            using (var db = new DashboardAppDataEntities())
            {
                return FileHelper.saveFileFromBase64(model.data, db, User.Identity.Name, 1).Id;
            }
        }

        /// <summary>
        /// Returns the ids of all Type 1 rows, which a client can then load one by one through
        /// GetPic.
        /// </summary>
        [HttpGet]
        public List<int> getImageList()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalTaskType.AddPictureInOtherParts, User.Identity.Name, routeInfo);

            using (var db = new DashboardAppDataEntities())
            {
                return db.tbl_Files.Where(m => m.Type == 1).Select(m => m.Id).ToList();
            }
        }

        /// <summary>
        /// Deletes the tbl_Files row with the given id, whatever its Type.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void removeImage(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalTaskType.AddPictureInOtherParts, User.Identity.Name, routeInfo);
            using (var db = new DashboardAppDataEntities())
            {
                var img = db.tbl_Files.Find(id);
                db.tbl_Files.Remove(img);
                db.SaveChanges();
            }
        }
    }
}
