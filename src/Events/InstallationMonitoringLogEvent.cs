/*
 * Log event for installation monitoring steps. It is logged by the base constructor, and its
 * description defaults to empty.
 */
namespace BusinessLayer.Common.Events
{
    public class InstallationMonitoringLogEvent : BasicLogEvent
    {
        public InstallationMonitoringLogEvent(LogType type, string step, string description = "")
            : base(type, step, description)
        {
        }
    }
}
