/*
 * A named variable with a Scope, a ValuesType code, a DefaultValue and a current Value.
 */
namespace EDMs
{
    public partial class tbl_GlobalVariables
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Scope { get; set; }
        public int ValuesType { get; set; }
        public string DefaultValue { get; set; }
        public string Value { get; set; }
    }
}
