/*
 * Log event for MSI creation steps. Its description defaults to empty, and the base constructor
 * does the logging.
 */
namespace BusinessLayer.Common.Events
{    
    public class CreateMsiLogEvent: BasicLogEvent
    {
        public CreateMsiLogEvent(LogType type, string step, string description = "")
            : base(type, step, description)
        {
        }
    }
}
