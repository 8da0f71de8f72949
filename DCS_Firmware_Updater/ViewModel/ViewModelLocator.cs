using CommonServiceLocator;

namespace DCS_Firmware_Updater.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Registers the services and view models with the container.
        /// </summary>
        static ViewModelLocator()
        {
            // Must run before any GetInstance call, because Main and Cleanup both resolve through
            // this provider.
            ServiceLocator.SetLocatorProvider(() => GalaSoft.MvvmLight.Ioc.SimpleIoc.Default);

            // Design mode gets the design data service. Both register under IDataService, so
            // MainViewModel can be built either way.
            if (GalaSoft.MvvmLight.ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Register<Model.IDataService, Design.DesignDataService>();
            }
            else
            {
                // Create run time view services and models
                GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Register<Model.IDataService, Model.DataService>();
            }

            // SimpleIoc keeps one MainViewModel, so Main, Cleanup and the window's double-click
            // handler all get the same instance.
            GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
            var vm = ServiceLocator.Current.GetInstance<MainViewModel>();
            vm.Cleanup();
        }
    }
}
