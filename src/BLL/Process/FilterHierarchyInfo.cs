using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A level of a chart as a viewer filtered it: the level (Uniquename: its name in the chart)
    /// and the members picked.
    /// </summary>
    public class FilterHierarchyInfo
    {
        public string Uniquename { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// True when the viewer picked the members (otherwise the chart's own are kept).
        /// </summary>
        public bool FilteredMemberByUser { get; set; }
        public List<Member> Members { get; set; }

        /// <summary>
        /// A member of a level: its value, caption, and where it stands in a tree of members.
        /// </summary>
        public class Member
        {
            public string Uniquename { get; set; }
            public string UNIQUE_NAME { get; set; }
            public string CAPTION { get; set; }
            public int TreeLevel { get; set; }
            public int LevelNum { get; set; }
            public int Count { get; set; }
            public string nodeAlign { get; set; }
            public bool isOfficial { get; set; }
            public string oldformula { get; set; }
            public object orgRelated { get; set; }
        }
    }
}
