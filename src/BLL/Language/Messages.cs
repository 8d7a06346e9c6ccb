using System.Linq;
using BLL.Security;
using EDMs;

namespace BLL.Language
{
    /// <summary>
    /// Names of items in the users' languages (tbl_Messages: item kind, item id, language,
    /// text). A name shown to a user is the message of the item in their language, or the
    /// item's own name when there is none.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Kinds of item named in tbl_Messages.ObjectType.
        /// </summary>
        public enum Section
        {
            Page = 0,
            Divider = 1,
            MainMenu = 2,
            Chart = 3
        }

        /// <summary>
        /// Stores the item's name in one language, replacing the one there was.
        /// </summary>
        public static void SetMessage(int lang, int objectType, int objectId, string message)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var row = db.tbl_Messages.FirstOrDefault(m => m.ObjectType == objectType && m.ObjectId == objectId && m.Lang == lang);
                if (row == null)
                    db.tbl_Messages.Add(row = new tbl_Messages { ObjectType = objectType, ObjectId = objectId, Lang = lang });
                row.Message = message;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Stores the item's name in the language of the user (0 when they have none).
        /// </summary>
        public static void SetMessageForUser(int objectType, int objectId, string message, string username)
        {
            var user = Users.getUserByUsername(username);
            SetMessage(Users.UsersDetail.Decode(user?.Detail).Language ?? 0, objectType, objectId, message);
        }

        public static void SetMessageForUser(ObjectType objectType, int objectId, string message, string username)
        {
            SetMessageForUser((int)objectType, objectId, message, username);
        }

        /// <summary>
        /// Removes the item's names in every language (the item is gone).
        /// </summary>
        public static void DeleteMessages(int objectType, int objectId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_Messages.RemoveRange(db.tbl_Messages.Where(m => m.ObjectType == objectType && m.ObjectId == objectId));
                db.SaveChanges();
            }
        }
    }
}
