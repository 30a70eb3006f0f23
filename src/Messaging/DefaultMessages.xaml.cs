using System.Windows;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// Interaction logic for DefaultMessages.xaml
    /// </summary>
    public partial class DefaultMessages : ResourceDictionary
    {
    }
}
