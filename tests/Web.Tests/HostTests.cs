using System.Data.SqlClient;
using System.Net;
using Xunit;

namespace Web.Tests
{
    public class HostTests
    {
        [Fact]
        public void AnonymousApiCallIsServedAndLoggedBeginAndEnd()
        {
            using (var client = Site.Client())
            {
                var response = client.GetAsync("api/SampleRestfull/get?probe=host1").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("items", response.Content.ReadAsStringAsync().Result);
            }
            var rows = Site.Scalar("select count(*) from tbl_Logs where Subject = @s and Operation = @o and ResultCode in ('Begin', 'End')",
                new SqlParameter("@s", "SampleRestfull"), new SqlParameter("@o", "Get"));
            Assert.True((int)rows >= 2);
        }
    }
}
