using System;
using System.Diagnostics;

namespace BLL.Process
{
    /// <summary>
    /// Writes exceptions and debug strings to the trace output.
    /// </summary>
    public static class Debugger
    {
        /// <summary>
        /// Written as an error when important, else as a warning.
        /// </summary>
        public static void LogException(Exception ex, bool important = false)
        {
            if (ex != null && important)
                Trace.TraceError(ex.ToString());
            else if (ex != null)
                Trace.TraceWarning(ex.ToString());
        }

        /// <summary>
        /// The same, noted also in the program's log (Debug/Exception) when the request's route
        /// is given.
        /// </summary>
        public static void LogException(Exception ex, bool important, Log.LogManager.RouteInfo routeInfo)
        {
            LogException(ex, important);
            if (ex != null && routeInfo != null)
                Log.LogManager.Instance.Log(routeInfo, "Debug", "Exception", important ? "Error" : "Warning", ex.GetType().Name, ex.Message);
        }

        public static void LogString(string text)
        {
            Trace.TraceInformation(text);
        }

        /// <summary>
        /// Written as JSON.
        /// </summary>
        public static void LogString(object value)
        {
            Trace.TraceInformation(Newtonsoft.Json.JsonConvert.SerializeObject(value));
        }

        public static void LogString(string subject, string text)
        {
            Trace.TraceInformation(subject + ": " + text);
        }

        /// <summary>
        /// A subject followed by values (e.g. names and timings), separated by spaces.
        /// </summary>
        public static void LogString(string subject, params object[] values)
        {
            Trace.TraceInformation(subject + ": " + string.Join(" ", values ?? new object[0]));
        }
    }
}
