/*
 * Tests the demo-user request path: a JSON request posted to the site's CreateDemoUser endpoint,
 * and the request model's own signature check. Model builds one fixed request so that only the
 * sign field changes between cases.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Web.api;
using Xunit;

namespace Web.Tests
{
    public class DemoTests
    {
        static DemoController.RequestDemoModel Model(string sign) => new DemoController.RequestDemoModel
        {
            name = "Sara", tell = "0211234567", mobile = "09120000000", email = "sara@example.org", organisation = "Org", sign = sign
        };

        [Fact]
        public void DemoRequestIsRefusedWhileTheSiteDoesNotAllowDemoUsers()
        {
            using (var client = Site.Client())
            {
                var response = client.PostAsync("api/Demo/CreateDemoUser",
                    new StringContent(JObject.FromObject(Model("c2lnbg==")).ToString(), Encoding.UTF8, "application/json")).Result;
                // The refusal comes back as a 500 whose JSON body carries the exact message
                // compared below in its desc field.
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal("کلید createDemoUser را در وب کانفیگ قرار دهید",
                    (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["desc"]);
            }
        }

        [Fact]
        public void DemoSignatureMustComeFromTheSitesKey()
        {
            // A missing signature makes Verify return false rather than throw.
            Assert.False(Model(null).Verify());
            // A well-formed signature of the same fields, made with another key, is refused.
            var model = Model(null);
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var sha = SHA256.Create())
            {
                // The fields are concatenated in the order the test expects Verify to use, so the
                // only difference from a valid signature is the key.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(model.name + model.tell + model.mobile + model.email + model.organisation + model.unit));
                model.sign = Convert.ToBase64String(rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256")));
            }
            Assert.False(model.Verify());
            // A sign that is not base64 makes Verify throw FormatException instead of returning
            // false.
            Assert.Throws<FormatException>(() => Model("not base64!").Verify());
        }
    }
}
