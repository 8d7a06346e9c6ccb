using System.Collections.Generic;

namespace BLL.Process.Alert
{
    /// <summary>
    /// An alert defined on a chart (chartProp.alerts of its Detail): when its rules hold on the
    /// chart's rows, the selected series of those rows are sent by SMS or mail (type) to the
    /// contacts its contactType names, in its format.
    /// </summary>
    public class AlertInfo
    {
        public int Id { get; set; }
        public string title { get; set; }

        /// <summary>
        /// "sms" or "email" (the default).
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// How a row is written (see AlertRow.ToString); empty for the default.
        /// </summary>
        public string format { get; set; }

        /// <summary>
        /// The series labels whose values are sent.
        /// </summary>
        public List<string> selectedSeries { get; set; }

        /// <summary>
        /// The alert fires when any rule holds on some row; a rule holds on the rows where all
        /// its conditions hold.
        /// </summary>
        public List<AlertRule> rules { get; set; }

        /// <summary>
        /// "role": the members of roles; "mobilelist": the numbers in a dimension of the chart
        /// (chartMobileColumn); "datasource": the users whose user variables match the row's
        /// members of the dimensions chartCaptionsColumn.
        /// </summary>
        public string contactType { get; set; }
        public List<int> roles { get; set; }
        public List<string> chartMobileColumn { get; set; }
        public List<string> chartCaptionsColumn { get; set; }

        /// <summary>
        /// Mail the rows as an Excel file too.
        /// </summary>
        public bool sendDataAsFile { get; set; }

        /// <summary>
        /// When the alert is checked on its own (none: only on demand).
        /// </summary>
        public JobManager.ScheduleInfo schedule { get; set; }
    }

    /// <summary>
    /// A rule of an alert: its conditions, all of which must hold on a row.
    /// </summary>
    public class AlertRule
    {
        public List<AlertIfRow> ifRow { get; set; }
    }
}
