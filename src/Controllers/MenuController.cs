/*
 * Declares an MVC controller class that defines no actions of its own.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.Mvc;
using System.Xml.Schema;
using BLL;
using EDMs;

namespace Web.Controllers
{
    public class MenuController : Controller
    {
        
    }
}
