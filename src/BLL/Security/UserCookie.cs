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

        public string Name { get; set; }
        public int UserId { get; set; }
        public int UserType { get; set; }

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
