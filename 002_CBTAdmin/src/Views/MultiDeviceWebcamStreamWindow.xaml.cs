using System.ComponentModel;
using WpfApplication = System.Windows.Application;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Multi-device webcam stream window for displaying all devices' webcams in tiles
    /// </summary>
    public partial class MultiDeviceWebcamStreamWindow : System.Windows.Window
    {
        private readonly ViewModels.MultiDeviceWebcamStreamViewModel _viewModel;

        /// <summary>
        /// Initializes a new instance of the MultiDeviceWebcamStreamWindow class
        /// </summary>
        /// <param name="monitoringViewModel">Optional MonitoringViewModel to avoid instantiating a new one</param>
        public MultiDeviceWebcamStreamWindow(ViewModels.MonitoringViewModel? monitoringViewModel = null)
        {
            InitializeComponent();
            
            // Each service is null when the current application is not App or the service is not
            // registered. The nulls go to the view model as-is.
            var app = WpfApplication.Current as App;
            var serviceProvider = app?.GetServiceProvider();
            var adminRealtimeService = serviceProvider?.GetService(typeof(Services.IAdminRealtimeService)) as Services.IAdminRealtimeService;
            var unitOfWork = serviceProvider?.GetService(typeof(CBT.Data.UnitOfWork.IUnitOfWork)) as CBT.Data.UnitOfWork.IUnitOfWork;

            // monitoringViewModel is null when the window is opened without one.
            _viewModel = new ViewModels.MultiDeviceWebcamStreamViewModel(adminRealtimeService, unitOfWork, monitoringViewModel);
            DataContext = _viewModel;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The view model is released when the window closes and is not used after this.
            _viewModel.Dispose();
        }
    }
}
