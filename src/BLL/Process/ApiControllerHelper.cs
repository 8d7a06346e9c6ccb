using System.Linq;
using System.Web.Http.ModelBinding;

namespace BLL.Process
{
    public static class ApiControllerHelper
    {
        /// <summary>
        /// The model's errors, one line each.
        /// </summary>
        public static string GetModelSatateErrorString(ModelStateDictionary modelState)
        {
            return string.Join("<br/>", modelState.Where(m => m.Value.Errors.Count > 0)
                .SelectMany(m => m.Value.Errors.Select(e => m.Key + ": " + (string.IsNullOrEmpty(e.ErrorMessage) ? e.Exception?.Message : e.ErrorMessage))));
        }
    }
}
