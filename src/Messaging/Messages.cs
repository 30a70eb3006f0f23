/*
 * Static entry point for localized texts. GetText first makes the TranslationManager's current
 * language match the stored culture, then asks the current provider for the id. The provider
 * defaults to DefaultMessagesProvider and the culture to en-US. Both can be replaced at any time,
 * and every later call uses the new values. Passing null to SetMessageProvider makes GetText throw
 * InvalidOperationException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BusinessLayer.Common.Messaging
{
    public static class Messages
    {
        private static IMessageProvider _provider;
        
        private static CultureInfo _culture;

        static Messages()
        {
            _culture = new CultureInfo("en-US");
            _provider = new DefaultMessagesProvider();
        }

        public static void SetMessageProvider(IMessageProvider provider)
        {
            _provider = provider;
        }

        public static string GetText(string id)
        {
            if (_provider == null)
            {
                throw new InvalidOperationException("Message provider is not set.");
            }

            // The language is reassigned only when the culture names differ, so repeated calls
            // with an unchanged culture leave TranslationManager alone.
            if (!TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage.Name.Equals(_culture.Name))
            {
                TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = _culture;
            }

            var res = _provider.GetMessage(id);

            return res.ToString();
        }

        public static void SetCultureIfno(CultureInfo culture)
        {
            _culture = culture;
        }
    }
}
