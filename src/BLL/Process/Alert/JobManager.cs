using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using BLL.Log;
using Newtonsoft.Json;

namespace BLL.Process.Alert
{
    /// <summary>
    /// Scheduled refreshes: each job calls a refresh address (the data source's Refresh with its
    /// UniqueId) at the times its schedule gives, checked once a minute while the program runs.
    /// Jobs live in memory; POST api/Datasources/setAllDatasourceSchedule sets them again from
    /// the stored schedules.
    /// </summary>
    public static class JobManager
    {
        /// <summary>
        /// A schedule as the editors store it (tbl_DataSources.Schedule): every `every` minutes,
        /// or daily at `time` ("HH:mm"), on the given days of the week only when `days` is set
        /// (0 Sunday ... 6 Saturday).
        /// </summary>
        public class ScheduleInfo
        {
            public int every { get; set; }
            public string time { get; set; }
            public List<int> days { get; set; }

            /// <summary>
            /// When the job runs next after the given time.
            /// </summary>
            public DateTime Next(DateTime after)
            {
                if (every > 0)
                    return after.AddMinutes(every);
                if (!TimeSpan.TryParse(time ?? "", out var at))
                    throw new UserErrorException("زمان‌بندی باید دوره (دقیقه) یا ساعت اجرا داشته باشد");
                var next = after.Date.Add(at);
                while (next <= after || (days != null && days.Count > 0 && !days.Contains((int)next.DayOfWeek)))
                    next = next.AddDays(1);
                return next;
            }

            public override string ToString()
            {
                if (every > 0)
                    return "هر " + every + " دقیقه";
                var d = days != null && days.Count > 0 ? " در روزهای " + string.Join("، ", days) + " هفته" : " هر روز";
                return d.Trim() + " ساعت " + time;
            }
        }

        private class Job
        {
            public string Name;
            public long DatasourceId;
            public int Partition;
            public string Address;
            public ScheduleInfo Schedule;
            public DateTime NextRun;
        }

        private static readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromHours(1) };
        private static readonly Timer timer = new Timer(_ => RunDue(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        private static string Key(long id, int partition) => id + ":" + partition;

        /// <summary>
        /// Schedules the address for the source (or one part of it), replacing its earlier job.
        /// </summary>
        public static void AddJob(long datasourceId, int partition, string schedule, string address)
        {
            var info = JsonConvert.DeserializeObject<ScheduleInfo>(schedule ?? "") ?? throw new UserErrorException("زمان‌بندی تعریف نشده است");
            jobs[Key(datasourceId, partition)] = new Job { DatasourceId = datasourceId, Partition = partition, Address = address, Schedule = info, NextRun = info.Next(DateTime.Now) };
        }

        /// <summary>
        /// Schedules the address as a job of its own (an indicator's or an alert's, named by name
        /// in the log) and gives the job's id.
        /// </summary>
        public static string AddJob(string name, ScheduleInfo schedule, string address)
        {
            var jobGuid = Guid.NewGuid().ToString();
            jobs["job:" + jobGuid] = new Job { Name = name, DatasourceId = -1, Partition = -1, Address = address, Schedule = schedule, NextRun = schedule.Next(DateTime.Now) };
            return jobGuid;
        }

        /// <summary>
        /// Drops a job that AddJob made; an unknown or empty id does nothing.
        /// </summary>
        public static void DropJob(string jobGuid)
        {
            if (!string.IsNullOrEmpty(jobGuid))
                jobs.TryRemove("job:" + jobGuid, out _);
        }

        public static void DropJob(long datasourceId, int partition)
        {
            jobs.TryRemove(Key(datasourceId, partition), out _);
        }

        public static void DropAllDatasourceJobs(long datasourceId)
        {
            foreach (var key in jobs.Where(j => j.Value.DatasourceId == datasourceId).Select(j => j.Key).ToList())
                jobs.TryRemove(key, out _);
        }

        /// <summary>
        /// Drops the jobs whose address names the given unique id (a source that no longer exists).
        /// </summary>
        public static void DropJobs(string uniqueId)
        {
            foreach (var key in jobs.Where(j => j.Value.Address.Contains("id=" + uniqueId)).Select(j => j.Key).ToList())
                jobs.TryRemove(key, out _);
        }

        private static void RunDue()
        {
            var now = DateTime.Now;
            foreach (var job in jobs.Values.Where(j => j.NextRun <= now).ToList())
            {
                job.NextRun = job.Schedule.Next(now);
                try
                {
                    http.GetAsync(job.Address).ContinueWith(t => LogManager.Instance.Log((LogManager.RouteInfo)null, "JobManager", "Run",
                            t.IsFaulted ? "Failed" : ((int)t.Result.StatusCode).ToString(), job.Name ?? job.DatasourceId.ToString(), job.Address));
                }
                catch (Exception e)
                {
                    LogManager.Instance.Log((LogManager.RouteInfo)null, "JobManager", "Run", "Failed", job.Name ?? job.DatasourceId.ToString(), e.Message);
                }
            }
        }
    }
}
