/*
 * Text in the language Lang for the object named by ObjectType and ObjectId.
 */
namespace EDMs
{
    public partial class tbl_Messages
    {
        public int Id { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public int Lang { get; set; }
        public string Message { get; set; }
    }
}
