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

        /// <summary>
        /// Whether OLAP sources and the analytical model may be used.
        /// </summary>
        public bool CanUseOlap => Valid && License.Olap;

        /// <summary>
        /// Whether large sources may be split into parts.
        /// </summary>
        public bool CanUseDatasourcePartition => Valid && License.CanUseDatasourcePartition;

        /// <summary>
        /// Whether relations between sources may be defined.
        /// </summary>
        public bool CanUseDynamicRelation => Valid && License.CanUseDynamicRelation;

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
            public bool Theme { get; set; }
            public bool HierarchicalRole { get; set; }
            public bool CanUseUserVariable { get; set; }
            public bool ActiveDirectory { get; set; }
            public bool Olap { get; set; }
            public bool CanUseDatasourcePartition { get; set; }
            public bool CanUseDynamicRelation { get; set; }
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
