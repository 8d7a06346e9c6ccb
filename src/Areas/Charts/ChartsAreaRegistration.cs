/*
 * Registers the Charts MVC area and its default route, Charts/{controller}/{action}/{id}, where
 * action defaults to Index and id may be left out.
 */
using System.Web.Mvc;

namespace Web.Areas.Charts
{
    public class ChartsAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Charts";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Charts_default",
                "Charts/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
