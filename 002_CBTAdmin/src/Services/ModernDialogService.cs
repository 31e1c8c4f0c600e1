/*
 * Shows modal message and confirmation dialogs on the WPF UI thread, whichever thread calls them.
 * The public helpers choose an icon and button labels and all funnel into one private method,
 * which owns the dialog to the active window or the main window. Only ShowConfirmation supplies a
 * second button and returns the result.
 */
using System.Linq;
using CBT.Admin.Views;
using System.Windows;

namespace CBT.Admin.Services
{
    public static class ModernDialogService
    {
        public static void ShowWarning(string title, string message, string primaryText = "OK")
        {
            ShowDialog(title, message, primaryText, null, DialogIcon.Warning);
        }
        
        public static void ShowError(string title, string message, string primaryText = "OK")
        {
            ShowDialog(title, message, primaryText, null, DialogIcon.Error);
        }
        
        public static void ShowInfo(string title, string message, string primaryText = "OK")
        {
            ShowDialog(title, message, primaryText, null, DialogIcon.Info);
        }

        public static bool ShowConfirmation(string title, string message, string primaryText = "Yes", string secondaryText = "No")
        {
            return ShowDialog(title, message, primaryText, secondaryText, DialogIcon.Warning);
        }

        /// <summary>
        /// Returns true only when the dialog closes with a true DialogResult; a null or false
        /// result, or no running application, gives false.
        /// </summary>
        private static bool ShowDialog(string title, string message, string primaryText, string? secondaryText, DialogIcon icon)
        {
            bool result = false;
            
            // With no Application.Current or Dispatcher this is false, the else branch's
            // null-conditional Invoke does nothing, and false is returned.
            if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() ?? false)
            {
                // The focused window is preferred so the dialog stacks over it; if none is active
                // MainWindow is used, which may itself be null.
                var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) 
                            ?? System.Windows.Application.Current?.MainWindow;
                var dlg = new ModernDialogWindow(title, message, primaryText, secondaryText, icon) { Owner = owner };
                result = dlg.ShowDialog() == true;
            }
            else
            {
                // Invoke blocks the calling thread until the dialog closes, so result is assigned
                // before the return below reads it.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                ?? System.Windows.Application.Current?.MainWindow;
                    var dlg = new ModernDialogWindow(title, message, primaryText, secondaryText, icon) { Owner = owner };
                    result = dlg.ShowDialog() == true;
                });
            }
            return result;
        }
    }
}
