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

        public static void LogString(string text)
        {
            Trace.TraceInformation(text);
        }

        public static void LogString(string subject, string text)
        {
            Trace.TraceInformation(subject + ": " + text);
        }
    }
}
