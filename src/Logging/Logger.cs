using System.Diagnostics;

namespace PACE.Common.Logging
{
    /// <summary>
    /// Writes each message to System.Diagnostics.Trace with its level as the category, so every
    /// listener the caller adds receives it.
    /// </summary>
    public static class Logger
    {
        public static void Log(LogLevel level, string message)
        {
            Trace.WriteLine(message, level.ToString());
        }
    }
}
