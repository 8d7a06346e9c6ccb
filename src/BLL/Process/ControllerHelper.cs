using System.Linq;
using System.Web.Mvc;

namespace BLL.Process
{
    /// <summary>
    /// Helpers for MVC controllers.
    /// </summary>
    public static class ControllerHelper
    {
        /// <summary>
        /// The model's validation errors, one per line.
        /// </summary>
        public static string GetModelSatateErrorString(ModelStateDictionary modelState)
        {
            return string.Join("\n", modelState.Values.SelectMany(m => m.Errors)
                .Select(e => string.IsNullOrEmpty(e.ErrorMessage) ? e.Exception?.Message : e.ErrorMessage));
        }
    }
}
