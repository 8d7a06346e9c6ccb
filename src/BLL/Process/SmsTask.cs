using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.Forms;
using BLL.Log;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// The text messages forms send on changes of their rows (SmsTrigger).
    /// </summary>
    public static class SmsTask
    {
        /// <summary>
        /// Sends the messages of the form's design (not of the sent model) set for the event,
        /// filled with the values of the row's controls (model).
        /// </summary>
        public static void checkSmsTrigger(tbl_Forms form, Model model, string username, int evt, LogManager.RouteInfo routeInfo)
        {
            var triggers = JsonConvert.DeserializeObject<Model>(form.Detail)?.smsTriggers ?? new List<SmsTrigger>();
            var controls = Tables.GetAllControls(model).ToList();
            foreach (var t in triggers.Where(m => m.events?.Contains(evt) == true && !string.IsNullOrEmpty(m.text)))
            {
                var numbers = new List<string>(t.numbers ?? new List<string>());
                var mobile = controls.FirstOrDefault(c => c.name == t.mobileControl)?.getValue();
                if (!string.IsNullOrEmpty(mobile))
                    numbers.Add(Control.LatinDigits(mobile));
                numbers = numbers.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                if (numbers.Count == 0)
                    continue;
                var text = Regex.Replace(t.text, @"@(field-\d+)", m => controls.FirstOrDefault(c => c.name == m.Groups[1].Value)?.getValue() ?? "");
                SmsUtils.SendSms(numbers, text, routeInfo);
            }
        }
    }
}
