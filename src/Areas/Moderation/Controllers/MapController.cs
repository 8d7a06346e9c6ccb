/*
 * Serves maps stored in tbl_MapData to moderation pages as JSON: it lists id and name pairs,
 * returns one map's name and data, renames and deletes maps, and creates a map from an uploaded
 * text file. Every action except Index first runs a functional permission check with the user name
 * and route info before it touches the database. Upload alone writes map data, and it also logs
 * the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO;
using System.Text;
using Ctx = EDMs.DashboardAppDataEntities;
using BLL;
using BLL.Log;
using static BLL.Security.Permissions;
using static BLL.Log.LogManager;
using EDMs;
using System.Web.UI;
using System.Threading.Tasks;

namespace Web.Areas.Moderation.Controllers
{
    public class MapController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public JsonResult GetList()
        {
            HasFunctionalPermissionWithException((int)BLL.Process.ELVIVEXEnums.functionalPermission.مشاهده_نقشه, User.Identity.Name, GetRouteInfo(this));

            Ctx ctx = new Ctx();

            // Projects only id and name, so a map's data is fetched separately through Get.
            var List = ctx.tbl_MapData.Select(m => new
            {
                id = m.Id,
                name = m.Name
            }).ToList();

            return Json(new { success = true, list = List }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult Get(int Id)
        {
            // Get checks the edit permission rather than the view one, so only users allowed to
            // edit can read a map's data.
            HasFunctionalPermissionWithException((int)BLL.Process.ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, GetRouteInfo(this));

            Ctx ctx = new Ctx();
            tbl_MapData MapData = ctx.tbl_MapData.FirstOrDefault(m => m.Id == Id);

            if (MapData != null)
            {
                return Json(new { success = true, map = new { name = MapData.Name, data = MapData.Data } }, JsonRequestBehavior.AllowGet);
            }

            // An unknown Id returns success false rather than an error status.
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Both POST actions need an anti-forgery token and return no body.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public void remove(int Id)
        {
            HasFunctionalPermissionWithException((int)BLL.Process.ELVIVEXEnums.functionalPermission.حذف_نقشه, User.Identity.Name, GetRouteInfo(this));

            using (Ctx ctx = new Ctx())
            {
                tbl_MapData MapData = ctx.tbl_MapData.FirstOrDefault(m => m.Id == Id);
                ctx.tbl_MapData.Remove(MapData);
                ctx.SaveChanges();
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public void edit(Model model)
        {
            HasFunctionalPermissionWithException((int)BLL.Process.ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, GetRouteInfo(this));
            using (Ctx ctx = new Ctx())
            {
                // Only the name changes, and the stored data keeps its uploaded content.
                ctx.tbl_MapData.FirstOrDefault(m => m.Id == model.id).Name = model.name;
                ctx.SaveChanges();
            }
        }

        public class Model
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        [HttpPost]
        public async Task<ActionResult> Upload(HttpPostedFileBase file, string name)
        {
            HasFunctionalPermissionWithException((int)BLL.Process.ELVIVEXEnums.functionalPermission.ویرایش_نقشه, User.Identity.Name, GetRouteInfo(this));
            int Id = 0;
            StringBuilder sb = new StringBuilder();
            if (file != null && file.ContentLength > 0)
            {
                var filename = Path.GetFileName(file.FileName);

                using (StreamReader sr = new StreamReader(file.InputStream))
                {
                    while (!sr.EndOfStream)
                    {
                        // ReadLine drops line terminators, so the stored data is every line of the
                        // file joined with no separators.
                        sb.Append(sr.ReadLine());
                    }
                }

                Ctx ctxSad = new Ctx();

                tbl_MapData MapData = new tbl_MapData();
                MapData.Name = name;
                MapData.Data = sb.ToString();

                ctxSad.tbl_MapData.Add(MapData);

                ctxSad.SaveChanges();

                // Read after SaveChanges so that the response carries the new record's key; it
                // stays 0 when no file arrived.
                Id = MapData.Id;
            }

            // Logging runs whether or not a file was saved.
            await LogManager.Instance.LogAsync(this, "Maps", "New", "Ok", name, null);

            // With a missing or empty file, the reply still reports success true, with empty data
            // and id 0.
            return Json(new { success = true, data = sb.ToString(), name = name, id = Id });
        }

    }
}
