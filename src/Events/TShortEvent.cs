/*
 * Event payload that carries only the name of a changed property.
 */
namespace BusinessLayer.Common.Events
{
    public class TShortEvent
    {
        public string ChangedPropertyName { get; set; }
    }
}
