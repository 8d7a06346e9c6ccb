using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process.Alert
{
    /// <summary>
    /// The schedules of charts' alerts: one tbl_Alerts row and one job per alert with a schedule.
    /// </summary>
    public static class AlertManager
    {
        /// <summary>
        /// Sets the alerts of a chart as its settings (detail, tbl_Charts.Detail) now hold them:
        /// the chart's earlier rows and jobs go; each alert with an id and a schedule gets a row
        /// and a job that calls url (the alert check, api/alert/check) with the chart's and the
        /// alert's id. curlPath is the command line tool where the system scheduler calls.
        /// </summary>
        public static void SaveSchedule(int chartId, string detail, string curlPath, string url)
        {
            var alerts = JsonConvert.DeserializeObject<ChartDetail>(string.IsNullOrEmpty(detail) ? "{}" : detail)?.chartProp?.alerts ?? new List<AlertInfo>();
            var address = (url ?? "").Split('?')[0];
            using (var db = new DashboardAppDataEntities())
            {
                foreach (var row in db.tbl_Alerts.Where(m => m.ChartId == chartId).ToList())
                {
                    JobManager.DropJob(row.JobGuid);
                    db.tbl_Alerts.Remove(row);
                }
                foreach (var alert in alerts.Where(m => m.Id > 0 && m.schedule != null))
                {
                    var jobGuid = JobManager.AddJob($"alert {chartId}/{alert.Id}", alert.schedule, $"{address}?chartId={chartId}&alertId={alert.Id}");
                    db.tbl_Alerts.Add(new tbl_Alerts
                    {
                        ChartId = chartId,
                        AlertId = alert.Id,
                        Title = alert.title,
                        Type = alert.type,
                        Schedule = JsonConvert.SerializeObject(alert.schedule),
                        JobGuid = jobGuid,
                        Date = DateTime.Now
                    });
                }
                db.SaveChanges();
            }
        }
    }
}
