/*
 * Settings: the Brand, default Language and DefaultRole, Mail and Log texts, two logo images,
 * JsonProps and a CustomChartVersion number.
 */
namespace EDMs
{
    public partial class tbl_Settings
    {
        public int Id { get; set; }
        public string Brand { get; set; }
        public int? Language { get; set; }
        public int? DefaultRole { get; set; }
        public string Mail { get; set; }
        public string Log { get; set; }
        public byte[] Logo { get; set; }
        public byte[] LogoInverse { get; set; }
        public string JsonProps { get; set; }
        public int CustomChartVersion { get; set; }
    }
}
