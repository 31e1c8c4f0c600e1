/*
 * Opens a help site in the system's default handler when the help card is clicked. The address
 * comes from a UrlConfigurationService resolved through the application's service provider,
 * falling back to the service's default base URL. Any failure shows an error message box instead
 * of propagating.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CBT.Admin.Services;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Interaction logic for SettingsHelpView.xaml
    /// </summary>
    public partial class SettingsHelpView : UserControl
    {
        public SettingsHelpView()
        {
            InitializeComponent();
        }

        private void HelpCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenHelpSite();
        }

        private void OpenHelpSite()
        {
            try
            {
                var serviceProvider = (Application.Current as App)?.GetServiceProvider();
                var urlConfigService = serviceProvider?.GetService(typeof(UrlConfigurationService)) as UrlConfigurationService;
                // Because of the null-conditional chain, a missing App, provider or registered
                // service all fall back to the default URL.
                var helpUrl = urlConfigService?.BaseUrl ?? UrlConfigurationService.DefaultBaseUrl;
                // UseShellExecute lets the shell choose the program that opens the address.
                var startInfo = new ProcessStartInfo
                {
                    FileName = helpUrl,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Unable to open the TelteDor CBT help site.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
