using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Http;
using BLL.Process;

namespace Web.api
{
    public partial class UploadController : ApiController
    {
        private const string EicarSignature = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE";

        /// <summary>
        /// Refuses (and deletes) an uploaded file that the virus scanner of appSettings
        /// antivirusCommand ({0} the file; exit code 1 infected) finds infected; without a
        /// scanner, a file holding the antivirus test signature is refused.
        /// </summary>
        public static void checkVirus(string fileName)
        {
            var command = ConfigurationManager.AppSettings["antivirusCommand"];
            bool infected;
            if (string.IsNullOrEmpty(command))
                infected = Encoding.ASCII.GetString(File.ReadAllBytes(fileName)).Contains(EicarSignature);
            else
            {
                var parts = string.Format(command, "\"" + fileName + "\"").Split(new[] { ' ' }, 2);
                using (var p = System.Diagnostics.Process.Start(new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    infected = p.ExitCode == 1;
                }
            }
            if (infected)
            {
                File.Delete(fileName);
                throw new UserErrorException("فایل ارسال شده آلوده است");
            }
        }
    }
}
