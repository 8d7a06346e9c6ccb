/*
 * Calls the sample endpoints of the running site and checks their replies: date filtering and CSV
 * output from api/Test, the b64 and zip file jobs, and a SOAP call to the ASMX service. The file
 * test prepares its folders under Site.Root and removes them in a finally block whatever the
 * outcome, so later runs start without the files the jobs wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// api/Test, api/SampleRestfull and the ASMX web service.
    /// </summary>
    public class TestEndpointsTests
    {
        [Fact]
        public void GetFiltersItemsBetweenPersianDates()
        {
            using (var client = Site.Client())
            {
                // Both bounds are inclusive, since the item dated on the to bound comes back, and
                // the items must arrive in exactly the listed order.
                var items = JArray.Parse(client.GetStringAsync("api/Test/get?from=1398/09/03&to=1398/09/12").Result);
                Assert.Equal(new[] { "1398/09/04", "1398/09/10", "1398/09/11", "1398/09/12" },
                    items.Select(m => (string)m["EditedDate"]));
                // A from date after the to date leaves nothing.
                Assert.Empty(JArray.Parse(client.GetStringAsync("api/Test/get?from=1398/09/20&to=1398/09/12").Result));
            }
        }

        [Fact]
        public void GetCsvListsEveryItem()
        {
            using (var client = Site.Client())
            {
                var response = client.GetAsync("api/Test/getCSV").Result;
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                // Splitting on either line ending and dropping empty entries makes the count the
                // same for CRLF or LF and with or without a trailing newline.
                var lines = response.Content.ReadAsStringAsync().Result.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("id, value, date", lines[0]);
                // One header line plus ten item lines.
                Assert.Equal(11, lines.Length);
                Assert.Equal("4, 3, 1398/09/15", lines[10]);
            }
        }

        [Fact]
        public void B64AndZipRoundTripTheDeployFile()
        {
            // The paths the controller names on its own system resolve under the program's
            // working folder here.
            var deployDir = Path.Combine(Site.Root, "D:", "dashboard", "programs", "deploy");
            // The zip job reads its base64 input from this file.
            var zipTxt = Path.Combine(Site.Root, "c:", "zip.txt");
            Directory.CreateDirectory(deployDir);
            Directory.CreateDirectory(Path.GetDirectoryName(zipTxt));
            try
            {
                var bytes = Encoding.UTF8.GetBytes("deploy package");
                File.WriteAllBytes(Path.Combine(deployDir, "deploy.zip"), bytes);
                using (var anonymous = Site.Client())
                    Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("api/Test/b64").Result.StatusCode);
                Assert.False(File.Exists(Path.Combine(deployDir, "deploy.txt")));
                using (var client = Site.SignIn("admin", "admin"))
                {
                    Assert.Equal(HttpStatusCode.OK, client.GetAsync("api/Test/b64").Result.StatusCode);
                    // b64 writes the base64 text of deploy.zip into deploy.txt in the same folder.
                    Assert.Equal(Convert.ToBase64String(bytes), File.ReadAllText(Path.Combine(deployDir, "deploy.txt")));

                    File.WriteAllText(zipTxt, Convert.ToBase64String(Encoding.UTF8.GetBytes("unpacked")));
                    Assert.Equal(HttpStatusCode.OK, client.GetAsync("api/Test/zip").Result.StatusCode);
                    // zip decodes the base64 text in zip.txt and writes the result over
                    // deploy.txt.
                    Assert.Equal("unpacked", File.ReadAllText(Path.Combine(deployDir, "deploy.txt")));

                    // Without its input file the job fails with the program's error reply.
                    File.Delete(zipTxt);
                    Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync("api/Test/zip").Result.StatusCode);
                }
            }
            finally
            {
                // Deleting the top folders recursively also removes deploy.txt, which the
                // anonymous check in the next run needs to be absent.
                Directory.Delete(Path.Combine(Site.Root, "D:"), true);
                Directory.Delete(Path.Combine(Site.Root, "c:"), true);
            }
        }

        [Fact]
        public void AsmxHelloWorldAnswersSoap()
        {
            using (var client = Site.Client())
            {
                var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<soap:Body><HelloWorld xmlns=\"http://tempuri.org/\" /></soap:Body></soap:Envelope>";
                var content = new System.Net.Http.StringContent(envelope, Encoding.UTF8, "text/xml");
                // The ASMX SOAP 1.1 handler picks the method from the quoted SOAPAction header,
                // which has to match the namespace and the element in the body.
                content.Headers.Add("SOAPAction", "\"http://tempuri.org/HelloWorld\"");
                var response = client.PostAsync("api/WebServiceTest.asmx", content).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The reply is checked only for the Name and Age elements of the returned object.
                Assert.Contains("<Name>naghi</Name>", body);
                Assert.Contains("<Age>15</Age>", body);
            }
        }
    }
}
