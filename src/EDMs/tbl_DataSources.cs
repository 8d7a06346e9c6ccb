/*
 * A datasource definition. It holds its Type and ModelType codes, the TableName and Schema, the
 * JSON-like Detail, FormDetail and MetaInfo texts, a refresh Schedule with AutoReresh, and owner,
 * package and version data. Charts using it are linked through tbl_Charts.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_DataSources
    {
        public tbl_DataSources()
        {
            this.tbl_Charts = new HashSet<tbl_Charts>();
            // A source a user defines; the program's own kinds set theirs (6 a calendar source).
            this.SystemType = 1;
        }

        /// <summary>
        /// Drill casts this long to int whenever it compares it with chart datasource ids.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public int Type { get; set; }
        public int ModelType { get; set; }
        /// <summary>
        /// Drill turns chart caching off when any related datasource has a SystemType other than 0,
        /// 5, 6 or 8. A source left at the constructor's 1 is therefore never cached.
        /// </summary>
        public int SystemType { get; set; }
        public int Status { get; set; }
        public string Detail { get; set; }
        public string FormDetail { get; set; }
        public string MetaInfo { get; set; }
        public string Schema { get; set; }
        public string SchemaExtra { get; set; }
        public string Schedule { get; set; }
        public int AutoReresh { get; set; }
        public string UniqueId { get; set; }
        public int? Owner { get; set; }
        public int? PackageId { get; set; }
        public int Version { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        /// <summary>
        /// A cached chart result is reused only while its createDate is later than this value. Null
        /// counts as never refreshed, and then any cache row can match.
        /// </summary>
        public DateTime? LastRefresh { get; set; }
        public bool Trash { get; set; }
        public string Sign { get; set; }

        public virtual ICollection<tbl_Charts> tbl_Charts { get; set; }
    }
}
