using CommonServiceLocator;
using DCS_Firmware_Updater.Model;
using GalaSoft.MvvmLight.Ioc;

namespace MiraDor.ViewModel
{
    /// <summary>
    /// Registers the services and view models with the container and hands the main view model to the window.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Runs once before first use, so the registrations exist before Main resolves; SimpleIoc
        /// returns one shared MainViewModel.
        /// </summary>
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<IDataService, DataService>();
            SimpleIoc.Default.Register<MainViewModel>();
        }

        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();
    }
}
