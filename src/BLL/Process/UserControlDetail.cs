using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A user control's stored detail: its hierarchies and their members.
    /// </summary>
    public class UserControlDetail
    {
        public List<HierarchyInfo> data { get; set; }
        public List<UserControlMembers> info { get; set; }
    }
}
