/*
 * Checks that an anonymous HTTP call to a sample API succeeds and adds exactly one Begin row and
 * one End row to the program's log table.
 */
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
            const string count = "select count(*) from tbl_Logs where Subject = @s and Operation = @o and ResultCode in ('Begin', 'End')";
            // The count is taken before the call, so rows left by other tests or earlier runs
            // don't matter; only the rise of two is checked.
            var before = (int)Site.Scalar(count, new SqlParameter("@s", "SampleRestfull"), new SqlParameter("@o", "Get"));
            using (var client = Site.Client())
            {
                var response = client.GetAsync("api/SampleRestfull/get?probe=host1").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("items", response.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal(before + 2, (int)Site.Scalar(count, new SqlParameter("@s", "SampleRestfull"), new SqlParameter("@o", "Get")));
        }
    }
}
