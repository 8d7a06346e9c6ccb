namespace BLL.ApplicationLicense
{
    /// <summary>
    /// The program's licence check. A licence (the tbl_License row) is only valid when signed by
    /// the maker's key, which this program doesn't hold; so Valid stays false and License has
    /// every module off.
    /// </summary>
    public class ClientLicenseManager
    {
        private static ClientLicenseManager instance;

        public bool Valid { get; private set; }

        public LicenseInfo License { get; private set; } = new LicenseInfo();

        public static ClientLicenseManager GetInstance(bool reload = false)
        {
            if (instance == null || reload)
                instance = new ClientLicenseManager();
            return instance;
        }

        /// <summary>
        /// The modules and limits a licence grants.
        /// </summary>
        public class LicenseInfo
        {
            public bool SecurityCert { get; set; }
            public bool CanUseMobileApp { get; set; }
        }
    }
}
