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
        /// Kinds of item under the names the chart data uses.
        /// </summary>
        public enum Part
        {
            Chart = Process.Messages.ObjectType.Chart
        }

        /// <summary>
        /// Kinds of item under the names the bar charts use.
        /// </summary>
        public enum MessagesEnum
        {
            REPORTANDCHARTNAME = Process.Messages.ObjectType.Chart
        }

        /// <summary>
        /// The item's name in the language, or null when it has none.
        /// </summary>
        public static string GetTraslate(int? lang, int objectType, int objectId)
        {
            var l = lang ?? 0;
            using (var db = new DashboardAppDataEntities())
                return db.tbl_Messages.Where(m => m.ObjectType == objectType && m.ObjectId == objectId && m.Lang == l).Select(m => m.Message).FirstOrDefault();
        }

        public static string GetTraslate(int? lang, Process.Messages.ObjectType objectType, int objectId)
        {
            return GetTraslate(lang, (int)objectType, objectId);
        }

        /// <summary>
        /// The name of a chart in the user's language, or its own name.
        /// </summary>
        public static string GetTraslate(Process.Session.TranslateEntityName entity, int objectId, string username)
        {
            return GetTraslate((int)entity, objectId, username);
        }

        public static string GetTraslate(MessagesEnum kind, int objectId, string username)
        {
            return GetTraslate((int)kind, objectId, username);
        }

        private static string GetTraslate(int objectType, int objectId, string username)
        {
            var lang = Users.UsersDetail.Decode(Users.getUserByUsername(username)?.Detail)?.Language;
            var text = GetTraslate(lang, objectType, objectId);
            if (text != null || objectType != (int)Process.Messages.ObjectType.Chart)
                return text;
            using (var db = new DashboardAppDataEntities())
                return db.tbl_Charts.Where(m => m.Id == objectId).Select(m => m.Name).FirstOrDefault();
        }

        /// <summary>
        /// Stores the item's name in one language, replacing the one there was.
        /// </summary>
        public static void SetMessage(int lang, Process.Messages.ObjectType objectType, int objectId, string message)
        {
            SetMessage(lang, (int)objectType, objectId, message);
        }

        public static void SetMessage(int lang, Module module, int objectId, string message)
        {
            SetMessage(lang, (int)module, objectId, message);
        }

        public static void SetMessage(int lang, int type, int objectId, string message)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var row = db.tbl_Messages.FirstOrDefault(m => m.ObjectType == type && m.ObjectId == objectId && m.Lang == lang);
                if (row == null)
                    db.tbl_Messages.Add(row = new tbl_Messages { ObjectType = type, ObjectId = objectId, Lang = lang });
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