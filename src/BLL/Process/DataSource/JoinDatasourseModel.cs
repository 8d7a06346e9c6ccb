using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using EDMs;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// A source made of other sources' tables joined (relationType "JOIN") or appended
    /// ("UNION"): kept as a view over their tables, each named [id{source id}] in its script.
    /// </summary>
    public class JoinDatasourseModel
    {
        /// <summary>
        /// One join condition: left and right are columns ([id12].[name]) or formulas over them.
        /// </summary>
        public class Relation
        {
            public string left { get; set; }
            public string right { get; set; }
            public string op { get; set; } = "=";
            /// <summary>
            /// INNER, LEFT, RIGHT or FULL (the join of the later of the two sources).
            /// </summary>
            public string joinType { get; set; } = "INNER";
        }

        public int id { get; set; }
        [Required]
        public string name { get; set; }
        public string relationType { get; set; } = "JOIN";
        public List<Relation> relationsList { get; set; }
        /// <summary>
        /// The joined sources, each "id" or "id-part".
        /// </summary>
        public List<string> selectedDs { get; set; }
        /// <summary>
        /// The columns to keep ([id12].[name]); all of them when empty.
        /// </summary>
        public List<string> columns { get; set; }
        public int? packageId { get; set; }
        public bool isSchedule { get; set; }
        /// <summary>
        /// When the view is refreshed (with isSchedule), as JobManager reads it.
        /// </summary>
        public Alert.JobManager.ScheduleInfo schedule { get; set; }
        public int modelType { get; set; }
        public string script { get; set; }
        public List<PartitionMetaData> partitions { get; set; }
        public List<string> RolesActions { get; set; }

        /// <summary>
        /// The SELECT of the view: the sources' tables as [id{n}], joined on relationsList (or
        /// appended one after another), the same-named columns of later sources renamed name_{n}.
        /// </summary>
        public string GetScript()
        {
            var ids = (selectedDs ?? new List<string>()).Select(m => int.Parse(Regex.Replace(m, @"(\d+)-\d+", "$1"))).Distinct().ToList();
            if (ids.Count < 2)
                throw new UserErrorException("دست‌کم دو منبع داده باید انتخاب شود");
            List<tbl_DataSources> sources;
            using (var db = new DashboardAppDataEntities())
                sources = ids.Select(i => db.tbl_DataSources.Find(i) ?? throw new UserErrorException("منبع داده " + i + " یافت نشد")).ToList();
            var isUnion = (relationType ?? "JOIN").ToUpperInvariant() == "UNION";
            var taken = new HashSet<string>();
            var selects = sources.Select(ds =>
            {
                var cols = TableStore.Columns(ds.Schema);
                if (columns != null && columns.Count > 0 && !isUnion)
                    cols = cols.Where(c => columns.Contains("[id" + ds.Id + "]." + TableStore.Quote(c))).ToList();
                return cols.Select(c =>
                {
                    var alias = isUnion || taken.Add(c) ? c : c + "_" + ds.Id;
                    taken.Add(alias);
                    return "[id" + ds.Id + "]." + TableStore.Quote(c) + " AS " + TableStore.Quote(alias);
                }).ToList();
            }).ToList();
            if (isUnion)
                return string.Join(" UNION ALL ", sources.Select((ds, i) => "SELECT " + string.Join(", ", selects[i]) + " FROM " + TableStore.Full(ds.TableName) + " AS [id" + ds.Id + "]"));

            var sql = "SELECT " + string.Join(", ", selects.SelectMany(m => m)) + " FROM " + TableStore.Full(sources[0].TableName) + " AS [id" + sources[0].Id + "]";
            var seen = new List<string> { "[id" + sources[0].Id + "]" };
            foreach (var ds in sources.Skip(1))
            {
                var me = "[id" + ds.Id + "]";
                var conditions = (relationsList ?? new List<Relation>()).Where(r => r.left != null && r.right != null
                    && ((r.left.Contains(me) && seen.Any(r.right.Contains)) || (r.right.Contains(me) && seen.Any(r.left.Contains)))).ToList();
                if (conditions.Count == 0)
                    throw new UserErrorException("ارتباط منبع داده «" + ds.Name + "» با منابع داده قبلی تعریف نشده است");
                var join = (conditions[0].joinType ?? "INNER").ToUpperInvariant();
                if (!new[] { "INNER", "LEFT", "RIGHT", "FULL" }.Contains(join))
                    throw new UserErrorException("نوع اتصال «" + join + "» معتبر نیست");
                sql += " " + join + " JOIN " + TableStore.Full(ds.TableName) + " AS " + me + " ON "
                    + string.Join(" AND ", conditions.Select(c => c.left + " " + (string.IsNullOrEmpty(c.op) ? "=" : c.op) + " " + c.right));
                seen.Add(me);
            }
            return sql;
        }
    }
}
