/*
 * A package that can sit under a Parent package, with a Scope, an Owner and a Trash flag.
 */
namespace EDMs
{
    public partial class tbl_Packages
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Scope { get; set; }
        public int? Parent { get; set; }
        public int? Owner { get; set; }
        public bool Trash { get; set; }
    }
}
