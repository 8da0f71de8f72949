/*
 * Links the main window to the shared view model: closing the window runs the locator's cleanup,
 * which aborts any running update, and double-clicking a list row starts an update.
 */
using DCS_Firmware_Updater.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DCS_Firmware_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Closing += (s, e) => ViewModelLocator.Cleanup();
        }

        private void ListView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as ListView).SelectedIndex == -1) return;
            // UpdateDevice uses the view model's own SelectedIndex, not the index read from this
            // ListView.
            var vm = CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>();
            vm.UpdateDevice();
        }
    }
}
