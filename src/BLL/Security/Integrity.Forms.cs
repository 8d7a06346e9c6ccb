using System;
using BLL.Log;
using EDMs;

namespace BLL.Security
{
    public partial class Integrity
    {
        /// <summary>
        /// Base64 SHA-256 of a form's Name|TableName|Detail|SystemType.
        /// </summary>
        public string CalcSign(tbl_Forms form)
        {
            return Hash(form.Name, form.TableName, form.Detail, form.SystemType);
        }

        /// <summary>
        /// True when the form's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_Forms form, LogManager.RouteInfo routeInfo)
        {
            return CheckSign(form.Sign, CalcSign(form), "tbl_Forms", form.Name, routeInfo);
        }
    }
}
