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
        /// Throws unless the licence is valid.
        /// </summary>
        public void ExceptionIfNotValid()
        {
            if (!Valid)
                throw new BLL.Process.SolmerioException("خطای مجوز", "مجوز استفاده از برنامه معتبر نیست");
        }

        /// <summary>
        /// The modules and limits a licence grants.
        /// </summary>
        public class LicenseInfo
        {
            public bool SecurityCert { get; set; }
            public bool CanUseMobileApp { get; set; }
            public bool Theme { get; set; }
            public bool HierarchicalRole { get; set; }
            public bool CanUseUserVariable { get; set; }
            public bool ActiveDirectory { get; set; }
            public bool DatasourceMetadata { get; set; }
            public bool ShareDashboard { get; set; }
            public bool CommentOnChart { get; set; }
            public bool KpiManagement { get; set; }
            public bool FormWorkflow { get; set; }
            public bool CanUseDynamicRelation { get; set; }
            public bool CustomChart { get; set; }
            public bool Log { get; set; }
            /// <summary>
            /// When the licence ends.
            /// </summary>
            public System.DateTime EndTime { get; set; }
            /// <summary>
            /// The most users with full access; 0 or less is no limit.
            /// </summary>
            public int UserCount { get; set; }
            /// <summary>
            /// The most read-only users; 0 or less is no limit.
            /// </summary>
            public int UserCountReadonly { get; set; }
        }
    }
}
