// Stand-in for the TranslationByMarkupExtension library, which no package registry serves: the
// shared manager and its current language, kept as the current thread's UI culture.
using System.Globalization;
using System.Threading;

namespace TranslationByMarkupExtension
{
    public class TranslationManager
    {
        private TranslationManager()
        {
        }

        public static TranslationManager Instance { get; } = new TranslationManager();

        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }
    }
}
