using GalaSoft.MvvmLight.Threading;
using System.Windows;

namespace DCS_Firmware_Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs before App is used, so DispatcherHelper captures the UI thread's dispatcher.
        /// </summary>
        static App()
        {
            DispatcherHelper.Initialize();
        }
    }
}
