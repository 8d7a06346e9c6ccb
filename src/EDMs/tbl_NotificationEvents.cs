/*
 * A notification setup for one object, named by ObjectType and ObjectId, with a color and a Date.
 * It links to roles and users through two many-to-many sets. The alert and event type codes it
 * covers sit in two join-row sets. The constructor starts all four empty so they can be filled
 * before the first save.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_NotificationEvents
    {
        public tbl_NotificationEvents()
        {
            this.security_Roles = new HashSet<security_Roles>();
            this.security_Users = new HashSet<security_Users>();
            this.tbl_NotificationEvents_AlertTypes = new HashSet<tbl_NotificationEvents_AlertTypes>();
            this.tbl_NotificationEvents_EventsTypes = new HashSet<tbl_NotificationEvents_EventsTypes>();
        }

        public int Id { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public string color { get; set; }
        public DateTime Date { get; set; }

        public virtual ICollection<security_Roles> security_Roles { get; set; }
        public virtual ICollection<security_Users> security_Users { get; set; }
        public virtual ICollection<tbl_NotificationEvents_AlertTypes> tbl_NotificationEvents_AlertTypes { get; set; }
        public virtual ICollection<tbl_NotificationEvents_EventsTypes> tbl_NotificationEvents_EventsTypes { get; set; }
    }
}
