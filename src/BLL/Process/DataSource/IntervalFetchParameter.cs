using EDMs;
using Newtonsoft.Json;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// One interval of an interval-fetched source: its id in tbl_IntervalFetchHistory (0 for a
    /// test) and its bounds as they go into the query.
    /// </summary>
    public class IntervalFetchParameter
    {
        public int Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }

        /// <summary>
        /// Replaces @{from}, @{to} and @{id} in a query or URL.
        /// </summary>
        public string replacePatterns(string text)
        {
            if (text == null)
                return null;
            return text.Replace("@{from}", From ?? "").Replace("@{to}", To ?? "").Replace("@{id}", Id.ToString());
        }

        /// <summary>
        /// The parameter of a recorded interval of a source (its detail must enable interval fetch).
        /// </summary>
        public static IntervalFetchParameter getFormDataSource(string detail, tbl_IntervalFetchHistory request)
        {
            var model = JsonConvert.DeserializeAnonymousType(detail ?? "{}", new { intervalFetch = new IntervalFetchModel() });
            if (model?.intervalFetch?.enable != true)
                throw new UserErrorException("دریافت بازه‌ای برای این منبع داده فعال نیست");
            return new IntervalFetchParameter { Id = request.Id, From = request.From, To = request.To };
        }
    }
}
