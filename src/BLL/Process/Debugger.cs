using System;
using System.Diagnostics;

namespace BLL.Process
{
    /// <summary>
    /// Writes exceptions and debug strings to the trace output.
    /// </summary>
    public static class Debugger
    {
        public static void LogException(Exception ex)
        {
            if (ex != null)
                Trace.TraceError(ex.ToString());
        }

        public static void LogString(string text)
        {
            Trace.TraceInformation(text);
        }
    }
}
