/*
 * Code-behind for the monitoring dashboard: it connects XAML events to a MonitoringViewModel taken
 * from DataContext, and each handler does nothing when DataContext is not that type. When the view
 * loads, it turns on auto-refresh, starts monitoring and loads devices and then active sessions.
 * The sort, broadcast-command and per-device-command buttons each build a fresh ContextMenu in
 * code every time they are clicked. The click lambdas on those menus capture the view model (and,
 * for per-device menus, the device), then check preconditions, ask for confirmation, send commands
 * through the view model and report the outcome in message boxes. The paging and page-size
 * handlers translate control Tags into view model properties or commands.
 */
using System.Windows.Controls;
using CBT.Admin.Services;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;
using WpfApplication = System.Windows.Application;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Interaction logic for MonitoringView.xaml
    /// </summary>
    public partial class MonitoringView : UserControl
    {
        public MonitoringView()
        {
            // InitializeComponent must run before anything else, because it builds the XAML tree
            // that the event handlers and DataContext bindings depend on.
            InitializeComponent();
            // WPF can raise Loaded more than once, for example each time the view is added back
            // into the visual tree. Every one of those times, the handler below runs its whole
            // start-up sequence again.
            Loaded += MonitoringView_Loaded;
        }

        private async void MonitoringView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // DataContext must already be set when Loaded fires. If it is missing or is another
            // type, no refresh is enabled and no data is loaded.
            if (DataContext is MonitoringViewModel viewModel)
            {
                // Ensure auto-refresh is enabled
                if (!viewModel.IsAutoRefreshEnabled)
                {
                    // The flag is set before StartMonitoring runs, so monitoring starts with
                    // auto-refresh already on.
                    viewModel.IsAutoRefreshEnabled = true;
                }
                
                // Start monitoring
                viewModel.StartMonitoring();
                
                // Load data immediately
                await viewModel.LoadDevicesAsync();
                // The two loads are awaited one after the other, so active sessions are requested
                // only after the device load has finished.
                await viewModel.LoadActiveSessionsAsync();
            }
        }

        private void MonitoringView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Don't stop auto-refresh when navigating to other views
            // This allows monitoring to continue running in the background
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both casts must succeed. Items without a ComboBoxItem wrapper are ignored, and so is
            // a missing selection.
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                // An item whose Tag is null leaves the current filter unchanged, because no branch
                // below runs.
                if (DataContext is MonitoringViewModel viewModel && item.Tag != null)
                {
                    // The comparison is case-sensitive and uses Tag.ToString(). A Tag of "true" in
                    // lowercase therefore falls through to the null case.
                    if (item.Tag.ToString() == "True")
                    {
                        // The filter is a nullable bool, which gives three states: true, false and
                        // null.
                        viewModel.SelectedStatusFilter = true;
                    }
                    else if (item.Tag.ToString() == "False")
                    {
                        viewModel.SelectedStatusFilter = false;
                    }
                    else
                    {
                        // Any Tag other than exactly "True" or "False" clears the filter to null.
                        viewModel.SelectedStatusFilter = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds and opens a sort menu anchored under the clicked button. The menu's check marks
        /// come from the current SortField and SortDirection, so they match the view model every
        /// time it opens.
        /// </summary>
        private void SortButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            // The lambdas below capture this local, so they act on the view model that was current
            // when the menu was opened.
            var viewModel = DataContext as MonitoringViewModel;
            if (viewModel == null)
                return;

            var contextMenu = new ContextMenu();

            // Sort field options
            var sortFields = new[]
            {
                ("Device Name", DeviceSortField.DeviceName, "🖥️"),
                ("Device ID", DeviceSortField.DeviceId, "🆔"),
                ("Username", DeviceSortField.UserName, "👤"),
                ("IP Address", DeviceSortField.IPAddress, "🌐"),
                ("Seat Number", DeviceSortField.SeatNumber, "🪑"),
                ("Entry Date", DeviceSortField.RegisteredAt, "📅"),
                ("Last Seen", DeviceSortField.LastSeen, "⏰"),
                ("Status", DeviceSortField.Status, "🔌")
            };

            // Track checked items to update their state
            var sortFieldMenuItems = new List<MenuItem>();

            // Each tuple holds the label, the enum value it selects and an icon that is put in
            // front of the label. A foreach variable is fresh on every iteration, so each click
            // lambda captures its own field.
            foreach (var (header, field, icon) in sortFields)
            {
                // Only the item whose field equals the current SortField starts checked.
                var menuItem = new MenuItem
                {
                    Header = $"{icon} {header}",
                    FontSize = 14,
                    IsChecked = viewModel.SortField == field
                };
                // The list is captured by reference and is complete before any click can happen.
                // Clearing every item and then checking this one leaves exactly one sort field
                // checked.
                menuItem.Click += (s, args) =>
                {
                    // The view model is updated before the check marks, so the sort is applied
                    // even if the menu code that follows fails.
                    viewModel.SortField = field;
                    // Update all items' check state
                    foreach (var item in sortFieldMenuItems)
                    {
                        item.IsChecked = false;
                    }
                    menuItem.IsChecked = true;
                };
                // The item is added both to the tracking list, which the uncheck loop uses, and to
                // the menu itself.
                sortFieldMenuItems.Add(menuItem);
                contextMenu.Items.Add(menuItem);
            }

            // The separator splits the menu into two groups: sort fields above and direction
            // below. Each group keeps its own single check mark.
            contextMenu.Items.Add(new Separator());

            // Sort direction options
            var ascendingItem = new MenuItem
            {
                Header = "⬆️ Ascending",
                FontSize = 14,
                IsChecked = viewModel.SortDirection == SortDirection.Ascending
            };
            // Each direction item starts checked only if it matches the current SortDirection.
            var descendingItem = new MenuItem
            {
                Header = "⬇️ Descending",
                FontSize = 14,
                IsChecked = viewModel.SortDirection == SortDirection.Descending
            };

            // WPF does not group MenuItems into radio sets, so each click sets its own check and
            // clears the other one by hand.
            ascendingItem.Click += (s, args) =>
            {
                viewModel.SortDirection = SortDirection.Ascending;
                ascendingItem.IsChecked = true;
                descendingItem.IsChecked = false;
            };
            descendingItem.Click += (s, args) =>
            {
                viewModel.SortDirection = SortDirection.Descending;
                ascendingItem.IsChecked = false;
                descendingItem.IsChecked = true;
            };

            contextMenu.Items.Add(ascendingItem);
            contextMenu.Items.Add(descendingItem);

            // The menu is opened directly through IsOpen rather than being assigned to the
            // button's ContextMenu property. PlacementTarget and Bottom placement put it just
            // below the button.
            contextMenu.PlacementTarget = button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds a menu of commands that apply to every connected device, or, for the test
        /// commands, to every active exam session.
        /// </summary>
        private async void CommandButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            var viewModel = DataContext as MonitoringViewModel;
            if (viewModel == null)
                return;

            var contextMenu = new ContextMenu();

            // Tuple order is label, icon, command string, requiresSelection and
            // requiresConfirmation. Only LogoutExam and SubmitExam need sessions, and only
            // RestartComputer and ShutdownComputer ask for confirmation.
            var commands = new[]
            {
                ("Stream Live Webcam", "📹", "StreamWebcam", false, false),
                ("Log out Ongoing Test", "⏰", "LogoutExam", true, false),
                ("Submit Ongoing Test", "💡", "SubmitExam", true, false),
                ("Restart Client App", "🔄", "RestartApp", false, false),
                ("Close Client App", "❌", "CloseApp", false, false),
                ("Restart Client Computer", "🔄", "RestartComputer", false, true),
                ("Shut Down Client Computer", "⏻", "ShutdownComputer", false, true)
            };

            foreach (var (header, icon, command, requiresSelection, requiresConfirmation) in commands)
            {
                var menuItem = new MenuItem
                {
                    Header = $"{icon} {header}",
                    FontSize = 14
                };

                // Checks run in this order: connected devices first, then confirmation, then the
                // branch by command type. This order applies to every command, including webcam
                // streaming and the session commands.
                menuItem.Click += async (s, args) =>
                {
                    try
                    {
                        // Check if there are connected devices before proceeding
                        var connectedDevices = viewModel.Devices.Where(d => viewModel.IsDeviceConnected(d)).ToList();
                        // The connected list is a snapshot taken at click time. For example, if
                        // Devices holds 5 entries and IsDeviceConnected is true for 2, the count
                        // is 2, and that same 2 appears in the confirmation and success messages.
                        if (connectedDevices.Count == 0)
                        {
                            System.Windows.MessageBox.Show(
                                $"No connected devices found.\n\nPlease ensure at least one device is connected before sending commands.",
                                "No Connected Devices",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return;
                        }

                        // Confirmation for destructive commands
                        if (requiresConfirmation)
                        {
                            // header.ToLower() turns the label into sentence text. For example,
                            // "Restart Client Computer" becomes "restart client computer" in the
                            // prompt.
                            var result = System.Windows.MessageBox.Show(
                                $"Are you sure you want to {header.ToLower()}?\n\nThis will affect all connected devices ({connectedDevices.Count} device(s)).\n\nThis action cannot be undone.",
                                "Confirm Command",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Warning);
                            
                            // Any answer other than Yes, including closing the dialog, cancels the
                            // command before anything is sent.
                            if (result != System.Windows.MessageBoxResult.Yes)
                                return;
                        }

                        // success is assigned only in the broadcast branch. The session branch
                        // counts results per session instead.
                        bool success;

                        // Commands that require active sessions selection
                        if (requiresSelection)
                        {
                            // Get all active exam sessions from monitoring dashboard
                            var activeSessions = viewModel.ActiveSessions.ToList();

                            // Check if there are any active sessions
                            if (activeSessions.Count == 0)
                            {
                                // This is reached only after the connected-device check has
                                // passed. Session commands still need at least one connected
                                // device as well as an active session.
                                System.Windows.MessageBox.Show(
                                    $"No ongoing tests found.\n\nCannot execute '{header}' command when there are no active exam sessions.",
                                    "No Active Sessions",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Information);
                                return;
                            }

                            // Execute command for each active session
                            int successCount = 0;
                            // Sessions are handled one at a time, each awaited in turn, and a
                            // failed session does not stop the rest. This loop takes every active
                            // session, with no device filter.
                            foreach (var session in activeSessions)
                            {
                                bool sessionSuccess = false;
                                // Only LogoutExam and SubmitExam are handled here. Any other
                                // command string would leave sessionSuccess false and count as a
                                // failure.
                                if (command == "LogoutExam")
                                {
                                    sessionSuccess = await viewModel.SendLogoutExamCommandAsync(session.Id);
                                }
                                else if (command == "SubmitExam")
                                {
                                    sessionSuccess = await viewModel.SendSubmitExamCommandAsync(session.Id);
                                }

                                if (sessionSuccess)
                                    successCount++;
                            }

                            // For example, with 3 sessions of which 2 succeed, the message reads
                            // "Affected 2 of 3" with an Information icon. If none succeed, the
                            // icon changes to Warning.
                            System.Windows.MessageBox.Show(
                                $"Command '{header}' executed.\n\nAffected {successCount} of {activeSessions.Count} active exam session(s).",
                                "Command Executed",
                                System.Windows.MessageBoxButton.OK,
                                successCount > 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                        }
                        else
                        {
                            // Standard command execution - send to all connected devices
                            if (command == "StreamWebcam")
                            {
                                // Open multi-device webcam stream window
                                try
                                {
                                    // The monitoring view model is passed in so the stream window
                                    // can reuse it. Show is non-modal, so the dashboard stays
                                    // usable while the window is open.
                                    var streamWindow = new CBT.Admin.Views.MultiDeviceWebcamStreamWindow(viewModel)
                                    {
                                        Owner = System.Windows.Application.Current?.MainWindow
                                    };
                                    streamWindow.Show();
                                }
                                catch (Exception ex)
                                {
                                    // Errors while opening the window are reported here with their
                                    // own message, separate from the outer handler.
                                    System.Windows.MessageBox.Show(
                                        $"Error opening webcam stream window:\n{ex.Message}",
                                        "Error",
                                        System.Windows.MessageBoxButton.OK,
                                        System.Windows.MessageBoxImage.Error);
                                }
                                // This returns before any "Command Sent" message box, because
                                // streaming sends no device command from this handler.
                                return;
                            }
                            else
                            {
                                // A single bool covers the whole broadcast. The success text
                                // reports the device count from the earlier snapshot, not a count
                                // of devices that confirmed the command.
                                success = await viewModel.SendCommandToAllDevicesAsync(command);
                                System.Windows.MessageBox.Show(
                                    success 
                                        ? $"Command '{header}' sent successfully to {connectedDevices.Count} connected device(s)."
                                        : $"Failed to send command '{header}'.\n\nPlease check if the server is running and devices are connected.",
                                    success ? "Command Sent" : "Command Failed",
                                    System.Windows.MessageBoxButton.OK,
                                    success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The lambda is async void, so this catch is where failures from the
                        // awaited sends end up. They are shown to the user instead of leaving the
                        // handler.
                        System.Windows.MessageBox.Show(
                            $"Error executing command '{header}':\n{ex.Message}",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                };

                contextMenu.Items.Add(menuItem);
            }

            contextMenu.PlacementTarget = button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds the same command menu as the broadcast button, but every command targets the
        /// single Device stored in the clicked button's Tag.
        /// </summary>
        private async void ActionMenuButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            // Without a Device in Tag no menu opens, so the lambdas below can rely on the captured
            // device.
            var device = button.Tag as Device;
            if (device == null)
                return;

            var viewModel = DataContext as MonitoringViewModel;
            if (viewModel == null)
                return;

            var contextMenu = new ContextMenu();

            var commands = new[]
            {
                ("Stream Live Webcam", "📹", "StreamWebcam", false, false),
                ("Log out Ongoing Test", "⏰", "LogoutExam", true, false),
                ("Submit Ongoing Test", "💡", "SubmitExam", true, false),
                ("Restart Client App", "🔄", "RestartApp", false, false),
                ("Close Client App", "❌", "CloseApp", false, false),
                ("Restart Client Computer", "🔄", "RestartComputer", false, true),
                ("Shut Down Client Computer", "⏻", "ShutdownComputer", false, true)
            };

            foreach (var (header, icon, command, requiresSelection, requiresConfirmation) in commands)
            {
                var menuItem = new MenuItem
                {
                    Header = $"{icon} {header}",
                    FontSize = 14
                };

                // The checks here differ from the broadcast menu. This menu requires the device's
                // IsActive flag and a running server, rather than a non-empty connected-device
                // list.
                menuItem.Click += async (s, args) =>
                {
                    try
                    {
                        // Check if device is available before sending command
                        if (device == null || !device.IsActive)
                        {
                            System.Windows.MessageBox.Show(
                                $"Device is not available.\n\nPlease ensure the device is registered and active before sending commands.",
                                "Device Not Available",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return;
                        }

                        // Check server status
                        if (!viewModel.IsServerRunning)
                        {
                            // The server check comes after the device check, so an inactive device
                            // reports "Device Not Available" even when the server is also stopped.
                            System.Windows.MessageBox.Show(
                                $"Server is not running.\n\nPlease start the server before sending commands to devices.",
                                "Server Not Running",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return;
                        }

                        // Confirmation for destructive commands
                        if (requiresConfirmation)
                        {
                            // The prompt names the device's MachineName. If MachineName is null,
                            // string interpolation leaves an empty pair of quotes.
                            var result = System.Windows.MessageBox.Show(
                                $"Are you sure you want to {header.ToLower()} on device '{device.MachineName}'?\n\nThis action cannot be undone.",
                                "Confirm Command",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Warning);
                            
                            if (result != System.Windows.MessageBoxResult.Yes)
                                return;
                        }

                        bool success;

                        // Commands that require active sessions selection
                        if (requiresSelection)
                        {
                            // Get all active exam sessions for this device
                            var activeSessions = viewModel.ActiveSessions
                                .Where(s => s.DeviceId == device.Id)
                                .ToList();

                            // Check if there are any active sessions
                            if (activeSessions.Count == 0)
                            {
                                // Sessions are matched on session.DeviceId == device.Id, the
                                // device's Id property. Device commands below are sent with
                                // device.DeviceId instead.
                                System.Windows.MessageBox.Show(
                                    $"No ongoing tests found for device '{device.MachineName}'.\n\nCannot execute '{header}' command when there are no active exam sessions for this device.",
                                    "No Active Sessions",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Information);
                                return;
                            }

                            // Execute command for each active session of this device
                            int successCount = 0;
                            // Sessions of this device are processed one after another, and every
                            // result is counted whether or not earlier ones failed.
                            foreach (var session in activeSessions)
                            {
                                bool sessionSuccess = false;
                                if (command == "LogoutExam")
                                {
                                    sessionSuccess = await viewModel.SendLogoutExamCommandAsync(session.Id);
                                }
                                else if (command == "SubmitExam")
                                {
                                    sessionSuccess = await viewModel.SendSubmitExamCommandAsync(session.Id);
                                }

                                if (sessionSuccess)
                                    successCount++;
                            }

                            // As with the broadcast menu, the icon is Warning only when no session
                            // succeeded.
                            System.Windows.MessageBox.Show(
                                $"Command '{header}' executed on device '{device.MachineName}'.\n\nAffected {successCount} of {activeSessions.Count} active exam session(s).",
                                "Command Executed",
                                System.Windows.MessageBoxButton.OK,
                                successCount > 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                        }
                        else
                        {
                            // Standard command execution
                            if (command == "StreamWebcam")
                            {
                                // Open webcam stream window directly with device info
                                try
                                {
                                    // The realtime service is resolved from the application's
                                    // service provider. If the app is not App, or the service is
                                    // not registered, null is passed on to the window.
                                    var app = WpfApplication.Current as App;
                                    var adminRealtimeService = app?.GetServiceProvider()?.GetService(typeof(IAdminRealtimeService)) as IAdminRealtimeService;
                                    // A null DeviceId becomes an empty string and a null
                                    // MachineName becomes "Unknown Device", so the window always
                                    // receives non-null strings.
                                    var streamWindow = new CBT.Admin.Views.WebcamStreamWindow(
                                        device.DeviceId ?? string.Empty,
                                        device.MachineName ?? "Unknown Device",
                                        adminRealtimeService)
                                    {
                                        Owner = System.Windows.Application.Current?.MainWindow
                                    };
                                    // No return follows here. Control simply reaches the end of
                                    // the try, and no result message is shown for streaming.
                                    streamWindow.Show();
                                }
                                catch (Exception ex)
                                {
                                    System.Windows.MessageBox.Show(
                                        $"Error opening webcam stream window:\n{ex.Message}",
                                        "Error",
                                        System.Windows.MessageBoxButton.OK,
                                        System.Windows.MessageBoxImage.Error);
                                }
                            }
                            else
                            {
                                // The command is addressed by the DeviceId string, which becomes
                                // empty when null. The message box reflects only the single bool
                                // that comes back.
                                success = await viewModel.SendCommandToDeviceAsync(device.DeviceId ?? string.Empty, command);
                                System.Windows.MessageBox.Show(
                                    success 
                                        ? $"Command '{header}' sent successfully to device '{device.MachineName}'." 
                                        : $"Failed to send command '{header}' to device '{device.MachineName}'.\n\nPlease check if the device is connected and the server is running.",
                                    success ? "Command Sent" : "Command Failed",
                                    System.Windows.MessageBoxButton.OK,
                                    success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch message includes the device's MachineName, so a failure can be
                        // traced to a specific device.
                        System.Windows.MessageBox.Show(
                            $"Error executing command '{header}' on device '{device.MachineName}':\n{ex.Message}",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                };

                contextMenu.Items.Add(menuItem);
            }

            contextMenu.PlacementTarget = button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        private void PreviousPageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is MonitoringViewModel viewModel)
            {
                // The view model's command handles page bounds. This handler passes null as the
                // command parameter.
                viewModel.GoToPreviousPageCommand.Execute(null);
            }
        }

        private void NextPageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is MonitoringViewModel viewModel)
            {
                // Like the previous-page handler, this delegates to a command with a null
                // parameter.
                viewModel.GoToNextPageCommand.Execute(null);
            }
        }

        private void PageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The Tag must be a boxed int. A string Tag such as "3" fails the pattern match and
            // the click is ignored.
            if (sender is Button button && button.Tag is int page)
            {
                // Page numbers below 1 are dropped before the command runs.
                if (page > 0 && DataContext is MonitoringViewModel viewModel)
                {
                    viewModel.GoToPageCommand.Execute(page);
                }
            }
        }

        /// <summary>
        /// Sets the initial selection so the combo box shows the current PageSize when it loads.
        /// </summary>
        private void PageSizeComboBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox && DataContext is MonitoringViewModel viewModel)
            {
                // Find and select the item that matches the current PageSize
                foreach (var item in comboBox.Items)
                {
                    if (item is ComboBoxItem comboBoxItem && comboBoxItem.Tag is string tagString)
                    {
                        // Tags that are not numbers are skipped. If no Tag matches PageSize, the
                        // selection is left as it is.
                        if (int.TryParse(tagString, out int tagValue) && tagValue == viewModel.PageSize)
                        {
                            // If this changes the selection, SelectionChanged fires and writes the
                            // same PageSize back to the view model.
                            comboBox.SelectedItem = comboBoxItem;
                            break;
                        }
                    }
                }
            }
        }

        private void PageSizeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                // The Tag must be a numeric string. For example, a Tag of "25" sets PageSize to
                // 25, while a non-numeric or non-string Tag changes nothing.
                if (item.Tag is string tagString && int.TryParse(tagString, out int pageSize))
                {
                    if (DataContext is MonitoringViewModel viewModel)
                    {
                        viewModel.PageSize = pageSize;
                    }
                }
            }
        }

    }
}
