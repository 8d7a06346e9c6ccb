/*
 * Declares an empty MVC controller for the Moderation area, which exposes no actions of its own.
 */
using System.Web;
using System.Web.Mvc;
using Ctx = EDMs.DashboardAppDataEntities;
using EDMs;
using static System.IO.File;
using BLL;
using static BLL.Security.Permissions;
using static BLL.Log.LogManager;

namespace Web.Areas.Moderation.Controllers
{
    public class MainMenuController : Controller
    {
        
    }
}
