using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Comments on a chart's values (tbl_Comments): each is tied to the chart, the page it was
    /// seen on, the data source and the filters in force (WhereHash).
    /// </summary>
    public static class CommentUtils
    {
        /// <summary>
        /// The kind of item a comment is on, as the rights on it are kept.
        /// </summary>
        public enum ObjectType
        {
            Chart = Dashboard.ObjectType.DashboardObject
        }

        /// <summary>
        /// The filters in one order: by key, each with its values sorted.
        /// </summary>
        public static List<UsersProperty> SortWhereList(List<UsersProperty> where)
        {
            return (where ?? new List<UsersProperty>())
                .Select(m => new UsersProperty { Key = m.Key, Caption = m.Caption, Value = (m.Value ?? new List<string>()).OrderBy(v => v, StringComparer.Ordinal).ToList() })
                .OrderBy(m => m.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Base64 SHA-256 of the filters' keys and values: the same filters give the same hash.
        /// </summary>
        public static string getHashFromWhere(List<UsersProperty> where)
        {
            var text = JsonConvert.SerializeObject((where ?? new List<UsersProperty>()).Select(m => new { m.Key, m.Value }));
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The hash comments of a chart are kept under for the filters in force.
        /// </summary>
        public static string WhereHash(List<UsersProperty> where)
        {
            return getHashFromWhere(SortWhereList(where));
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

        /// <summary>
        /// A comment as the chart view shows it.
        /// </summary>
        public class CommentInfo
        {
            public int id { get; set; }
            public int chartId { get; set; }
            public int dashboardId { get; set; }
            public int datasourceId { get; set; }
            public int? parentId { get; set; }
            public string comment { get; set; }
            public string label { get; set; }
            public string measure { get; set; }
            public double? value { get; set; }
            public string dimention { get; set; }
            public string whereHash { get; set; }
            public string filters { get; set; }
            public string ownerUsername { get; set; }
            public string ownerName { get; set; }
            public string createDate { get; set; }
            public string editedDate { get; set; }
            public int? owner { get; set; }
            public string date { get; set; }

            public CommentInfo() { }

            public CommentInfo(tbl_Comments comment)
            {
                id = comment.Id;
                chartId = comment.ChartId;
                dashboardId = comment.DashboardId;
                datasourceId = comment.DatasourceId;
                parentId = comment.ParentId;
                this.comment = comment.Comment;
                label = comment.Label;
                measure = comment.Measure;
                value = comment.Value;
                dimention = comment.Dimention;
                whereHash = comment.WhereHash;
                filters = comment.Filters;
                ownerUsername = comment.security_Users1?.Username;
                ownerName = ((comment.security_Users1?.FirstName ?? "") + " " + (comment.security_Users1?.LastName ?? "")).Trim();
                createDate = CommonUtils.PersianDateTimeString(comment.CreateDate);
                editedDate = CommonUtils.PersianDateTimeString(comment.EditedDate);
                owner = comment.Owner;
                date = comment.CreateDate.ToString("s");
            }
        }
    }
}
