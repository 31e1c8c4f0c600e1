/*
 * Shows colored, auto-closing success, error, warning and info toasts in a Material Design
 * Snackbar, falling back to a modal MessageBox when no Snackbar can be found or showing one
 * throws. The Snackbar is held in a static field, so every instance shares it: Initialize can set
 * it directly, otherwise the first toast looks it up on the main window by the name MainSnackbar.
 * Each public method only picks a type label and a default timeout and forwards to ShowSnackbar,
 * which does the display work on the UI thread through the application dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace CBT.Admin.Services
{
    public class ToastService : IToastService
    {
        /// <summary>
        /// Static and shared by all instances; once it is set, later toasts skip the window lookup.
        /// </summary>
        private static Snackbar? _snackbar;
        private static readonly object _lock = new();

        /// <summary>
        /// Lets the window that owns the Snackbar register it up front; a later call replaces the
        /// stored reference.
        /// </summary>
        public static void Initialize(Snackbar snackbar)
        {
            _snackbar = snackbar;
        }

        /// <summary>
        /// Default timeouts rise with severity: 3 seconds for success and info, 4 for warning, 5
        /// for error.
        /// </summary>
        public void ShowSuccess(string message, int autoCloseSeconds = 3)
        {
            ShowSnackbar(message, "Success", autoCloseSeconds);
        }

        public void ShowError(string message, int autoCloseSeconds = 5)
        {
            ShowSnackbar(message, "Error", autoCloseSeconds);
        }

        public void ShowWarning(string message, int autoCloseSeconds = 4)
        {
            ShowSnackbar(message, "Warning", autoCloseSeconds);
        }

        public void ShowInfo(string message, int autoCloseSeconds = 3)
        {
            ShowSnackbar(message, "Info", autoCloseSeconds);
        }

        private static void ShowSnackbar(string message, string type, int autoCloseSeconds)
        {
            // Ensure we're on the UI thread
            if (_snackbar == null)
            {
                // Dispatcher.Invoke runs synchronously, so the lookup finishes before the null
                // check below; when Application.Current is null the lookup is skipped entirely.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Try to find the snackbar from the main window
                    var mainWindow = Application.Current?.Windows
                        .OfType<Views.MainWindow>()
                        .FirstOrDefault();

                    if (mainWindow != null)
                    {
                        // FindName yields null when no element has that name, and the as cast
                        // yields null when it is not a Snackbar; either way the MessageBox path
                        // below is taken.
                        _snackbar = mainWindow.FindName("MainSnackbar") as Snackbar;
                    }
                });
            }

            // If snackbar is still null, fall back to message box
            if (_snackbar == null)
            {
                // Only the Error type gets the Error caption and icon; Success, Warning and Info
                // all appear as Information.
                MessageBox.Show(
                    message,
                    type == "Error" ? "Error" : "Information",
                    MessageBoxButton.OK,
                    type == "Error" ? MessageBoxImage.Error : MessageBoxImage.Information
                );
                return;
            }

            // Dispatch to UI thread for snackbar operation
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The delegate runs on the UI thread and blocks the caller until it returns; the
                // lock keeps one toast's color change and enqueue together.
                lock (_lock)
                {
                    try
                    {
                        // Apply appropriate styling based on type
                        System.Windows.Media.Color backgroundColor;
                        System.Windows.Media.Color textColor;
                        string prefix = "";

                        // Any type string not listed falls to the default branch and is styled as
                        // info.
                        switch (type)
                        {
                            case "Success":
                                backgroundColor = System.Windows.Media.Color.FromRgb(34, 197, 94); // #22C55E
                                textColor = System.Windows.Media.Color.FromRgb(255, 255, 255);
                                prefix = "✓ ";
                                break;
                            case "Error":
                                backgroundColor = System.Windows.Media.Color.FromRgb(239, 68, 68); // #EF4444
                                textColor = System.Windows.Media.Color.FromRgb(255, 255, 255);
                                prefix = "✕ ";
                                break;
                            case "Warning":
                                backgroundColor = System.Windows.Media.Color.FromRgb(234, 179, 8); // #EAB308
                                textColor = System.Windows.Media.Color.FromRgb(255, 255, 255);
                                prefix = "⚠ ";
                                break;
                            case "Info":
                            default:
                                backgroundColor = System.Windows.Media.Color.FromRgb(59, 130, 246); // #3B82F6
                                textColor = System.Windows.Media.Color.FromRgb(255, 255, 255);
                                prefix = "ℹ ";
                                break;
                        }

                        // Build the message content
                        string displayMessage = prefix + message;

                        // Ensure message queue exists
                        if (_snackbar.MessageQueue == null)
                        {
                            // The queue is created on first use when the Snackbar was declared
                            // without one, and the Snackbar keeps it for later toasts.
                            _snackbar.MessageQueue = new SnackbarMessageQueue();
                        }

                        // Update snackbar properties before showing
                        _snackbar.Background = new System.Windows.Media.SolidColorBrush(backgroundColor);
                        // The brushes belong to the Snackbar control rather than to a message, so
                        // they recolor whatever it is showing at that moment. The Enqueue call
                        // below passes no action, promote false, true for
                        // neverConsiderToBeDuplicate so identical text is still shown again, and
                        // the timeout as the display duration, for example 5 seconds for a default
                        // ShowError.
                        _snackbar.Foreground = new System.Windows.Media.SolidColorBrush(textColor);

                        // Show the message with auto-hide delay
                        _snackbar.MessageQueue.Enqueue(
                            displayMessage,
                            null,
                            null,
                            null,
                            false,
                            true,
                            TimeSpan.FromSeconds(autoCloseSeconds)
                        );
                    }
                    catch (Exception)
                    {
                        // Fallback to message box if snackbar fails
                        MessageBox.Show(
                            message,
                            type == "Error" ? "Error" : "Information",
                            MessageBoxButton.OK,
                            type == "Error" ? MessageBoxImage.Error : MessageBoxImage.Information
                        );
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
