namespace EDMs
{
    using System;

    public partial class wrk_Workflows
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public int Form { get; set; }
        public int? Datasource { get; set; }
        public int? DatasourceUniversal { get; set; }
        public int? Owner { get; set; }
        public DateTime? CreateDate { get; set; }
        public int? EditUser { get; set; }
        public DateTime? EditDate { get; set; }
    }
}
