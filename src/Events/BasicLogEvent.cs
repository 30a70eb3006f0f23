/*
 * Base for log events: building one stores its type, step and description and writes the step to
 * the shared Logger at once.
 */
using PACE.Common.Logging;

namespace BusinessLayer.Common.Events
{
    public abstract class BasicLogEvent
    {
        public BasicLogEvent(LogType type, string step, string description)
        {
            Type = type;
            Step = step;
            Description = description;
            // Only the step text is logged: Error uses the error level, and Warning and Info both
            // log as Info.
            Logger.Log(type == LogType.Error ? LogLevel.Error : LogLevel.Info, step);
        }

        public enum LogType
        {
            Error, 
            Warning,
            Info
        }

        public LogType Type { get; private set; }
        public string Step { get; private set; }
        public string Description { get; set; }
    }
}
