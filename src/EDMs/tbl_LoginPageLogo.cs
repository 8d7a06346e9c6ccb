/*
 * A login page logo entry: its LogoId, Url, Description, and the user and date that set it.
 */
namespace EDMs
{
    using System;

    public partial class tbl_LoginPageLogo
    {
        public int Id { get; set; }
        public int LogoId { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public int userId { get; set; }
        public DateTime date { get; set; }
    }
}
