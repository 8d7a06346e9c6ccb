/*
 * Registers the Moderation area with MVC so that its controllers are reached under the Moderation/
 * URL prefix.
 */
using System.Web.Mvc;

namespace Web.Areas.Moderation
{
    /// <summary>
    /// The administration pages: Moderation/{controller}/{action}/{id}.
    /// </summary>
    public class ModerationAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Moderation";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // With action defaulting to Index and id optional, a URL naming only a controller runs
            // that controller's Index action.
            context.MapRoute(
                "Moderation_default",
                "Moderation/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
