using System;
using System.Collections.Generic;
using System.Globalization;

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
        /// Drops the licence held in memory (after its tbl_License row is removed): back to no
        /// licence, every module off.
        /// </summary>
        public void clear()
        {
            Valid = false;
            License = new LicenseInfo();
        }

        /// <summary>
        /// The licence's modules and limits as JSON, for the pages' scripts.
        /// </summary>
        public static string getSerializedForUi()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(GetInstance().License);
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
            public bool Olap { get; set; }
            public bool CanUseDatasourcePartition { get; set; }
            public bool CanUseDynamicRelation { get; set; }
            public bool DatasourceMetadata { get; set; }
            public bool ShareDashboard { get; set; }
            public bool CommentOnChart { get; set; }
            public bool KpiManagement { get; set; }
            public bool FormWorkflow { get; set; }
            public bool CustomChart { get; set; }
            /// <summary>
            /// The most users with full access; 0 or less is no limit.
            /// </summary>
            public int UserCount { get; set; }
            /// <summary>
            /// The most read-only users; 0 or less is no limit.
            /// </summary>
            public int UserCountReadonly { get; set; }
            public bool PublicSignin { get; set; }
            public bool Log { get; set; }
            public bool Alert { get; set; }
            /// <summary>
            /// Alerts sent to contacts taken from the chart's data.
            /// </summary>
            public bool SmsChartDatePartition { get; set; }
            public bool Forms { get; set; }
            /// <summary>
            /// Charts' data exported through the public API.
            /// </summary>
            public bool Api { get; set; }
            /// <summary>
            /// Charts' results kept and reused until their sources change.
            /// </summary>
            public bool Cache { get; set; }
            /// <summary>
            /// The analytical model (DAX calculated columns, measures and tables, its rebuild).
            /// </summary>
            public bool Dax { get; set; }
            /// <summary>
            /// The licence's last day; with no licence, the first day the Persian calendar holds
            /// (long past).
            /// </summary>
            public DateTime EndTime { get; set; } = new PersianCalendar().MinSupportedDateTime;
            public string CustomerId { get; set; }
            public string Organization { get; set; }
            public string OrganizationUnit { get; set; }
            /// <summary>
            /// The kinds of data source allowed (0 SQL Server, 1 MySQL, 2 file, 3 OLAP, 4 web service).
            /// </summary>
            public List<int> DataSourceTypes { get; set; } = new List<int>();
        }
    }
}
