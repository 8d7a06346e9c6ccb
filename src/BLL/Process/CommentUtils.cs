using System.Collections.Generic;
using System.Linq;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Comments on charts (tbl_Comments), kept per chart and per set of filters in force.
    /// </summary>
    public static class CommentUtils
    {
        public class CommentInfo
        {
            public CommentInfo() { }

            public CommentInfo(tbl_Comments m)
            {
                id = m.Id;
                comment = m.Comment;
                label = m.Label;
                measure = m.Measure;
                parentId = m.ParentId;
                owner = m.Owner;
                date = m.CreateDate.ToString("s");
            }

            public int id { get; set; }
            public string comment { get; set; }
            public string label { get; set; }
            public string measure { get; set; }
            public int? parentId { get; set; }
            public int? owner { get; set; }
            public string date { get; set; }
        }

        /// <summary>
        /// The hash comments of a chart are kept under for the filters in force.
        /// </summary>
        public static string WhereHash(List<UsersProperty> where)
        {
            var text = JsonConvert.SerializeObject((where ?? new List<UsersProperty>()).OrderBy(m => m.Key).Select(m => new { m.Key, m.Value }));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The comments on a chart under the filters in force, oldest first.
        /// </summary>
        public static List<CommentInfo> getComment(int chartId, List<UsersProperty> where)
        {
            var hash = WhereHash(where);
            using (var db = new DashboardAppDataEntities())
                return db.tbl_Comments.Where(m => m.ChartId == chartId && m.WhereHash == hash).OrderBy(m => m.CreateDate).ToList()
                    .Select(m => new CommentInfo(m)).ToList();
        }
    }
}
