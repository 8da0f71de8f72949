using GalaSoft.MvvmLight.Messaging;
using MiraDor.ViewModel;
using System.Windows;

namespace MiraDor
{
    /// <summary>
    /// Shows the connected device's network settings when asked with a FetchNetworkMessage.
    /// </summary>
    public partial class NetworkSettings : Window
    {
        public NetworkSettings()
        {
            InitializeComponent();
            // Registered in the constructor, so the window must exist before FetchNetworkMessage
            // is sent.
            Messenger.Default.Register<FetchNetworkMessage>(this, _ => Address.Text = Common.Device?.Address ?? "Not connected");
        }
    }
}
