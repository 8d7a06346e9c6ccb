using System.ComponentModel.DataAnnotations;

namespace BLL.Process
{
    /// <summary>
    /// The outgoing mail (SMTP) server, kept as JSON in tbl_Settings.Mail with the password
    /// obfuscated.
    /// </summary>
    public class MailModel
    {
        [Required]
        public string host { get; set; }

        [Range(1, 65535)]
        public int port { get; set; }

        /// <summary>
        /// Whether the connection is switched to TLS (STARTTLS).
        /// </summary>
        public bool ssl { get; set; }

        /// <summary>
        /// Milliseconds to wait for the server; 0 or less is 10 seconds.
        /// </summary>
        public int timeout { get; set; }

        public string username { get; set; }

        /// <summary>
        /// "********" stands for the stored password.
        /// </summary>
        public string password { get; set; }
    }
}
