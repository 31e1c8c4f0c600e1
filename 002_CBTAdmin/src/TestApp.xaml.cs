/*
 * Application subclass whose startup override runs the base startup, then shows an informational
 * message box before continuing.
 */
using System.Windows;

namespace CBT.Admin
{
    public partial class TestApp : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // Simple test to see if application starts
            MessageBox.Show("Test app starting...", "Debug", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
