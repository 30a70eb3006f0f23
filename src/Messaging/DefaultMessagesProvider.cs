/*
 * Supplies message texts by id from the DefaultMessages resource dictionary, which is loaded once
 * when the provider is built.
 */
using System.Windows;

namespace BusinessLayer.Common.Messaging
{
    internal class DefaultMessagesProvider : IMessageProvider
    {
        private readonly ResourceDictionary _messages;

        public DefaultMessagesProvider()
        {
            var messages = new DefaultMessages();
            // Loads the XAML-defined entries. Without this call every lookup would return an empty
            // string.
            messages.InitializeComponent();
            _messages = messages;
        }

        /// <summary>
        /// Never returns null. A missing id, or an id mapped to a resource that is not a string,
        /// gives an empty string.
        /// </summary>
        public string GetMessage(string id)
        {
            if (!_messages.Contains(id))
            {
                return string.Empty;
            }

            var message = _messages[id] as string;          
            if (message == null)
            {
                return string.Empty;
            }

            return message;
        }        
    }
}
