/*
 * Serves menu categories of type 3 over Web API. It lists them, creates or edits one, deletes one,
 * and searches menus of type 4 by name. Every action reads route info from the controller, and
 * that info feeds the permission checks and the log entries. Each action opens its own
 * DashboardAppDataEntities context for that request only. One nested Model class carries input and
 * output.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using BLL.Cartable;
using BLL.Security;
using EDMs;
using BLL.Log;
using System.Data.SqlClient;
using BLL.Utility;

namespace Web.api
{
    public class MenuCategoriesController : ApiController
    {
        [HttpGet]
        public IHttpActionResult Get()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            bool hasFeature = Permissions.HasFunctionalPermission(FeatureName.MenuCategories, User.Identity.Name, routeInfo);
            using (var db = new DashboardAppDataEntities()) 
            {
                
                // ToList runs the filtered query first, so the anonymous projection happens in
                // memory; order carries MainMenuId, not a position.
                var list = db.tbl_MenuCategories.Where(m => m.Type == 3).ToList().Select(m => new
                {
                    id = m.Id,
                    name = m.Name,
                    order = m.MainMenuId
                }).ToList();

                // feature tells the client whether the user holds the MenuCategories functional
                // permission; the list is returned either way.
                return Ok(new
                {
                    list = list,
                    feature = hasFeature,
                });
            }
        }
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public Model save(Model model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (var db = new DashboardAppDataEntities()) 
            {
                var category = new tbl_MenuCategories();
                // An id above zero means edit and is checked against that category's Edit
                // permission; zero or negative means create.
                if (model.id > 0)
                {
                    //edit
                    Permissions.HasPermissionForActionWithException(FeatureName.MenuCategory, model.id, UserAction.Action.Edit, User.Identity.Name, routeInfo);
                    category = db.tbl_MenuCategories.Find(model.id);

                }
                else
                {
                    Permissions.HasFunctionalPermissionWithException(FeatureName.NewMenuCategory, User.Identity.Name, routeInfo);
                    db.tbl_MenuCategories.Add(category);
                    // New categories are stamped Type 3, which keeps them inside the filter used
                    // by Get.
                    category.Type = 3;

                }
                category.Name = model.name;
                category.MainMenuId = model.appId;
                db.SaveChanges();
                // After SaveChanges, category.Id holds the stored key, so a new row logs its
                // generated id while the action label still comes from model.id.
                LogManager.Instance.Log(LogManager.GetRouteInfo(this), "MenuCategories", model.id > 0 ? "Edit" : "New", "Ok", category.Name, new { id = category.Id, name = category.Name, mainMenuId = category.MainMenuId}, null);

                // The returned Model maps a null MainMenuId to appId 0 and leaves order at 0.
                return new Model(category);
            }
        }
        /// <summary>
        /// Throws through the permission helper unless the user has the MenuCategories feature.
        /// </summary>
        private void checkPermission()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(FeatureName.MenuCategories, User.Identity.Name, routeInfo);
        }
        [HttpGet]
        public List<Model> search(string id) 
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Only the stored menu name goes through the nested REPLACE calls, which map
                // several letter variants onto one form; the search text @p is bound as a
                // parameter and wrapped in wildcards for a contains match.
                var sql = @"select m.id, m.name , mm.id as [order]
                            from dbo.tbl_menus m
                            inner join dbo.tbl_menuCategories mc on m.menuCategoryId = mc.id
                            inner join dbo.tbl_mainMenus mm on mc.mainMenuId = mm.id
                            where m.Type = 4 and REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(m.name,N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ك',N'ک')  LIKE N'%' + @p + N'%'";                              

                // Rows bind to Model by column name, so id, name and order fill while appId stays
                // 0.
                var list = db.Database.SqlQuery<Model>(sql, new SqlParameter("p", id)).ToList();
                var routeInfo = LogManager.GetRouteInfo(this);
                // The permission call receives every found menu id, and only the ids it returns as
                // viewable survive the next filter.
                var auth = Permissions.HasPermissionForAction(FeatureName.Menu, list.Select(m => m.id).ToList(), UserAction.Action.View, User.Identity.Name, routeInfo);  
                list = list.Where(m => auth.Contains(m.id)).ToList();
                return list;
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void delete(int id) 
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            
            // The Delete permission is checked before any database work starts.
            Permissions.HasPermissionForActionWithException(FeatureName.MenuCategory, id, UserAction.Action.Delete, User.Identity.Name, routeInfo);
            using (var db = new DashboardAppDataEntities())
            {
                var category = db.tbl_MenuCategories.Find(id);
                db.tbl_MenuCategories.Remove(category);
                LogManager.Instance.Log(LogManager.GetRouteInfo(this), "MenuCategories", "Delete", "Ok", category.Name, new { id = category.Id, name = category.Name, mainMenuId = category.MainMenuId }, null);
                db.SaveChanges();
            }

        }

        /// <summary>
        /// One Model is used both as the posted body of save and as the result shape; order is
        /// filled only by search.
        /// </summary>
        public class Model
        {
            public Model() { }
            public Model(tbl_MenuCategories item) 
            {
                this.id = item.Id;
                this.appId = item.MainMenuId ?? 0;
                this.name = item.Name;
                
            }
            public int id { get; set; }
            public int appId { get; set; }
            public int order { get; set; }
            public string name { get; set; }
        }
    }

}
