using Newtonsoft.Json;

namespace Configuration
{
    /// <summary>
    /// The audit log's settings, kept as JSON in tbl_Settings.Log.
    /// </summary>
    public static class Log
    {
        public class Model
        {
            /// <summary>
            /// Whether the program manages the audit records (always on once saved).
            /// </summary>
            public bool management { get; set; }

            /// <summary>
            /// The threshold of audit records, at least 10000.
            /// </summary>
            public int maxRecordNumber { get; set; } = 10000;

            /// <summary>
            /// The settings stored as JSON; defaults when none are stored.
            /// </summary>
            public static Model Decode(string json)
            {
                return (string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Model>(json)) ?? new Model();
            }
        }
    }
}
