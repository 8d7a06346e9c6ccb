using Newtonsoft.Json;

namespace BLL.Security
{
    /// <summary>
    /// What the sign-in cookie carries about the user, as JSON in the forms ticket's UserData.
    /// </summary>
    public class UserCookie
    {
        public bool IsMobile { get; set; }

        /// <summary>
        /// LogManager.RouteInfo.GetHash() of the sign-in: user, browser and address.
        /// </summary>
        public string RouteInfoHash { get; set; }

        /// <summary>
        /// Tells this sign-in from the user's others; its tbl_OnlineUsers row carries it.
        /// </summary>
        public string Session { get; set; }

        public string Name { get; set; }
        public int UserId { get; set; }
        public int UserType { get; set; }

        /// <summary>
        /// Signed in by a published link (as its guest user), not by a password.
        /// </summary>
        public bool? IsLoginByLink { get; set; }

        /// <summary>
        /// The pages are shown without their frame (menus and header).
        /// </summary>
        public bool NoFrame { get; set; }

        public string Encode()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static UserCookie DecodeUserData(string userData)
        {
            return JsonConvert.DeserializeObject<UserCookie>(userData ?? "") ?? new UserCookie();
        }
    }
}
