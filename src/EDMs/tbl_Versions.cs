/*
 * Stores Content recorded for an object. The object is named by Type, ObjectId and ObjectSubId,
 * with the Action code, user and date. ActionType gives the Action codes 0 to 2. VersionType gives
 * the Type codes for datasources (6) and forms (8).
 */
namespace EDMs
{
    using System;

    public partial class tbl_Versions
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public long ObjectId { get; set; }
        public int ObjectSubId { get; set; }
        public int Action { get; set; }
        public int user { get; set; }
        public DateTime date { get; set; }
        public string Content { get; set; }

        public virtual security_Users security_Users { get; set; }

        public enum ActionType
        {
            Create = 0,
            Update = 1,
            Delete = 2
        }

        public enum VersionType
        {
            Datasource = 6,
            Form = 8
        }
    }
}
