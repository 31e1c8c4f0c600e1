/*
 * Shows one device's webcam stream: the window builds its own view model from the device id, name
 * and realtime service, binds to it, and disposes of it when closing.
 */
using System.Windows;
using CBT.Admin.Services;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    public partial class WebcamStreamWindow : Window
    {
        private readonly WebcamStreamViewModel _viewModel;

        public WebcamStreamWindow(string deviceId, string deviceName, IAdminRealtimeService realtimeService)
        {
            InitializeComponent();
            _viewModel = new WebcamStreamViewModel(realtimeService, deviceId, deviceName);
            DataContext = _viewModel;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _viewModel.Dispose();
        }
    }
}
