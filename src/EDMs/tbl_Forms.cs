/*
 * A form definition holding its TableName, UrlName, Detail, SystemType, optional package, Publish
 * flag, last EditedDate and Sign.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Forms
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public string UrlName { get; set; }
        public string Detail { get; set; }
        public int SystemType { get; set; }
        public int? PackageId { get; set; }
        public bool Publish { get; set; }
        public DateTime? EditedDate { get; set; }
        public string Sign { get; set; }
    }
}
