/*
 * Creates short-lived demo accounts for an anonymous caller whose contact details carry an RSA
 * signature. RequestDemoModel.Verify checks that signature against the embedded public key before
 * anything is created. CreateDemoUser then checks the createDemoUser app setting, draws a random
 * password and user-name suffix, adds the user with a seven-day expiry through Users.AddUser,
 * attaches the DemoUsers role in a separate entity context and returns the credentials.
 */
namespace Web.api
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Web.Http;
    using System.Security.Cryptography;
    using System.Text;
    using BLL.Security;
    using System.Web.Configuration;
    using BLL.Process;
    using BLL.ApplicationLicense;
    using System.ComponentModel.DataAnnotations;

    public class DemoController : ApiController
    {
        public class RequestDemoModel
        {
            [Required(ErrorMessage = "نام را وارد نکرده‌اید")]
            public string name { get; set; }

            [Required(ErrorMessage = "تلفن را وارد نکرده‌اید")]
            [Phone(ErrorMessage = "تلفن به درستی وارد نشده است")]
            public string tell { get; set; }

            [Required(ErrorMessage = "موبایل را وارد نکرده‌اید")]
            [Phone(ErrorMessage = "موبایل به درستی وارد نشده است")]
            public string mobile { get; set; }

            [Required(ErrorMessage = "ایمیل را وارد نکرده‌اید")]
            [EmailAddress(ErrorMessage = "پست الکترونیک به درستی وارد نشده است")]
            public string email { get; set; }

            [Required(ErrorMessage = "نام سازمان را وارد نکرده‌اید")]
            public string organisation { get; set; }
            public string unit { get; set; }
            public string sign { get; set; }

            /// <summary>
            /// Returns true only when sign decodes from Base64 and verifies against the SHA-256
            /// hash of the joined fields. A null or empty sign fails early, while malformed Base64
            /// makes Convert.FromBase64String throw instead of returning false.
            /// </summary>
            public bool Verify()
            {
                if (string.IsNullOrEmpty(sign))
                    return false;

                // Fields are joined in this fixed order with no separator, so the signer must
                // build the same string; a null field adds nothing, and the optional unit is still
                // part of the signed text.
                string str = name + tell + mobile + email + organisation + unit;
                return CryptoProvider.verify(new SHA256CryptoServiceProvider().ComputeHash(UTF8Encoding.UTF8.GetBytes(str)), KeyGenerator.GetKeyFromString(SolmerioDashboardSitePublicKey), Convert.FromBase64String(sign));
            }
        }

        public static string SolmerioDashboardSitePublicKey = @"<?xml version=""1.0"" encoding=""utf-16""?>
<RSAParameters xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Exponent>AQAB</Exponent>
  <Modulus>zOmAqpo33CMJi8EWnjf9rx3BA0Ye4yBa4o9JHipA7DyqFEdwrP8qisOa/qh27f5Oj9kmtxkBQTl2CKhIUfjcevRRWNTNcT9Kv8CnSE7GYjFiqSj1yP5BfJyuc0RA+ByWWFLcm4nw9LnGEtaUXIGz5bJnVNF4Ab9lOgXBorLEJvCx5Gr7gA1KB0CiblyvNzpUqftzzSwnWN5KSHdJA/HM5AVR0WRarL2lBLXQsvaQBEDexMpL/eFs5U1mae7kAnZcu2Ih6CbQItNZTHiefExcZsL0HcFH7J6PqA8ggEz4HN7MI3ExKRHaVTztTEV52/YJle3dLzrhVTUtP1aQGpOEPQ==</Modulus>
</RSAParameters>";

        public class UserPass
        {
            public string username { get; set; }
            public string password { get; set; }
        }

        [AllowAnonymous, HttpPost]
        public UserPass CreateDemoUser(RequestDemoModel model)
        {
            // Demo creation needs the config switch; a missing switch throws here, whereas a bad
            // signature below returns null.
            if(!CommonUtils.AppSettings.createDemoUser())
                throw new SolmerioException("error" , "کلید createDemoUser را در وب کانفیگ قرار دهید");

            if (!model.Verify())
                return null;

            string _pass;
            string _userSuffix;
            using (var _rng = new RNGCryptoServiceProvider())
            {
                var _bytes = new byte[4];
                _rng.GetBytes(_bytes);
                // The remainder lies in 0..899998, so the result is a six-digit number from 100000
                // to 999998; for example 1000000 % 899999 = 100001, giving 200001.
                _pass = (100000 + BitConverter.ToUInt32(_bytes, 0) % 899999).ToString();
                _rng.GetBytes(_bytes);
                _userSuffix = (100000 + BitConverter.ToUInt32(_bytes, 0) % 899999).ToString();
            }
            var _user = "Solmerio_" + _userSuffix;
            var _user_detail = new Users.UsersDetail()
            {
                PageSwiching = 10,
                IsFullScreen = false,
                GlobalVariables = new List<UsersProperty>()
            };

            // Expiry is seven days from the server's local time, not UTC.
            var _expireDateTime = DateTime.Now.AddDays(7);

            var _user_entity = Users.AddUser(
                _user , 
                _pass , 
                model.name, 
                null , 
                model.mobile , 
                model.email , 
                _user_detail, 
                null,
                _expireDateTime);
            // The new user is reloaded by Id in a fresh context so the role link can be added and
            // saved there.
            var _context = new EDMs.DashboardAppDataEntities();
            var _tmp_user_entity = _context.security_Users.Find(_user_entity.Id);
            // The role name is matched ignoring case; if no such role exists, the user is kept
            // without it.
            var _demo_role = _context.security_Roles.FirstOrDefault(m => m.RoleName.Equals("DemoUsers", StringComparison.OrdinalIgnoreCase));
            if (_demo_role != null)
                _tmp_user_entity.security_Roles.Add(_demo_role);
            _context.SaveChanges();

            // The generated password is handed back in plain text in the response.
            return new UserPass()
            {
                username = _user,
                password = _pass
            };
        }
    }
}
