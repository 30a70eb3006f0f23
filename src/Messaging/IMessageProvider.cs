/*
 * Contract for looking up a message string by its identifier.
 */
namespace BusinessLayer.Common.Messaging
{
    public interface IMessageProvider
    {
        string GetMessage(string id);
    }
}
