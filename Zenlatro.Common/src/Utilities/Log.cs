using System.Diagnostics;

namespace Zenlatro.Common.Utilities
{
    /// <summary>
    /// Debug tracing for 004's own utilities, written to System.Diagnostics.Trace (004 can not use
    /// Zenlatro.Logging, which builds on it).
    /// </summary>
    internal static class Log
    {
        public static void Debug(string message) => Trace.WriteLine(message, "Debug");
    }
}
