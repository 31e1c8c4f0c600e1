using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;
using CBT.Admin.ViewModels;
using CBT.Admin.Services;
using Microsoft.Extensions.Configuration;

namespace CBT.Admin.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps each menu popup to the MenuItem that owns it. Entries are added when handlers are
        /// attached, or on first open through the visual-parent fallback.
        /// </summary>
        private readonly Dictionary<Popup, MenuItem> _popupMenuItemMap = new Dictionary<Popup, MenuItem>();

        public MainViewModel ViewModel { get; private set; }

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();

            // DataContext must be set before UpdateSidebarForActivePage runs below. That method
            // reads DataContext, not the ViewModel property, and does nothing while DataContext is
            // null.
            DataContext = viewModel;

            // Wait for the UI to load before setting up snackbar and popup handlers
            Loaded += MainWindow_Loaded;
            
            // Update sidebar visibility when active page changes
            UpdateSidebarForActivePage();
            viewModel.PropertyChanged += MainViewModel_PropertyChanged;

            // Assigned after the sidebar update. That update reads DataContext, so the order here
            // does not matter to it.
            ViewModel = viewModel;

            // Set window title with version number
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            this.Title = $"TelteDor CBT v{version?.Major}.{version?.Minor}.{version?.Build}";
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize toast service and set up Snackbar
            if (this.MainSnackbar != null)
            {
                // Ensure the Snackbar has a MessageQueue before initializing ToastService
                if (this.MainSnackbar.MessageQueue == null)
                {
                    // ToastService.Initialize expects a queue, and a Snackbar declared without one
                    // would have none.
                    this.MainSnackbar.MessageQueue = new SnackbarMessageQueue();
                }
                
                // The static ToastService is initialized whether or not the lookups below find an
                // instance.
                ToastService.Initialize(this.MainSnackbar);
                
                // Also try to get the service through DI if registered
                var toastService = Application.Current?.TryFindResource("ToastService") as IToastService;
                // The application resource is tried first, then the service provider. If both
                // yield nothing, the ready notification is skipped.
                if (toastService == null)
                {
                    // Try to get from service provider if available
                    var app = Application.Current as App;
                    var serviceProvider = app?.GetServiceProvider();
                    toastService = serviceProvider?.GetService(typeof(IToastService)) as IToastService;
                }
                
                // Show a ready notification
                toastService?.ShowInfo("Toast notification system is ready!", 3);
            }

            // Attach Popup.Opened handlers after menu is fully loaded
            AttachPopupHandlers();
        }

        /// <summary>
        /// Finds all popups in the menu visual tree and attaches Opened handlers
        /// </summary>
        private void AttachPopupHandlers()
        {
            // Only the first Menu found gets handlers. With no Menu in the visual tree, nothing is
            // attached. The tree exists only after Loaded, which is why this is called from there.
            var menu = FindVisualChild<Menu>(this);
            if (menu == null)
                return;

            // Find all top-level menu items
            var menuItems = System.Windows.LogicalTreeHelper.GetChildren(menu).OfType<MenuItem>();
            
            foreach (var topLevelMenuItem in menuItems)
            {
                AttachPopupHandlerToMenuItem(topLevelMenuItem);
            }
        }

        /// <summary>
        /// Finds the first visual descendant of the given type (depth first)
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // This is a depth-first search in child order. A deep match under an earlier child
            // wins over a shallow match under a later one. It returns null when the tree has no
            // element of type T.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        /// <summary>
        /// Recursively attaches Popup.Opened handler to a MenuItem and its children
        /// </summary>
        private void AttachPopupHandlerToMenuItem(MenuItem menuItem)
        {
            // Wait for template to be applied, then find popup
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs after the template is applied, which the Loaded dispatcher priority
                // allows for. Only the first Popup found depth-first in the item's visual tree is
                // mapped.
                var popup = FindVisualChild<Popup>(menuItem);
                if (popup != null)
                {
                    // Store mapping from popup to menu item
                    _popupMenuItemMap[popup] = menuItem;
                    
                    // Remove existing handler to avoid duplicates
                    popup.Opened -= Popup_Opened;
                    // Unsubscribing first keeps at most one handler per popup. This method runs
                    // again for the same item from SubmenuOpened and from the recursion below.
                    popup.Opened += Popup_Opened;
                }
            }), DispatcherPriority.Loaded);

            // Recursively handle submenus
            var childMenuItems = System.Windows.LogicalTreeHelper.GetChildren(menuItem).OfType<MenuItem>();
            // Child items are walked at once through the logical tree, while each popup lookup is
            // queued. A child's lookup therefore runs after its parent's.
            foreach (var childMenuItem in childMenuItems)
            {
                AttachPopupHandlerToMenuItem(childMenuItem);
            }
        }

        /// <summary>
        /// Handles mouse wheel events on the dashboard scroll viewer to enable smooth scrolling
        /// </summary>
        private void DashboardScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Calculate new scroll position (slower scroll speed: 10 units per wheel click)
                double delta = e.Delta > 0 ? -10 : 10;
                var newOffset = scrollViewer.VerticalOffset + delta;
                
                // Smoothly scroll to the new position
                scrollViewer.ScrollToVerticalOffset(newOffset);
                
                // Mark the event as handled to prevent it from bubbling up
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles Test submenu toggle - expands/collapses Test menu items
        /// </summary>
        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility by directly manipulating the panel
            if (TestSubmenuPanel.Visibility == Visibility.Visible)
            {
                TestSubmenuPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close other submenus
                ExpandSubmenu(TestSubmenuPanel, TestArrowIcon);
            }
        }

        /// <summary>
        /// Handles Scorecard submenu toggle - expands/collapses Scorecard menu items
        /// </summary>
        private void ScorecardButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility by directly manipulating the panel
            if (ScorecardSubmenuPanel.Visibility == Visibility.Visible)
            {
                ScorecardSubmenuPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close other submenus
                ExpandSubmenu(ScorecardSubmenuPanel, ScorecardArrowIcon);
            }
        }

        /// <summary>
        /// Handles VirtualClass submenu toggle - expands/collapses VirtualClass menu items
        /// </summary>
        private void VirtualClassButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility by directly manipulating the panel
            if (VirtualClassSubmenuPanel.Visibility == Visibility.Visible)
            {
                VirtualClassSubmenuPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close other submenus
                ExpandSubmenu(VirtualClassSubmenuPanel, VirtualClassArrowIcon);
            }
        }

        /// <summary>
        /// Handles Subscription submenu toggle - expands/collapses Subscription menu items
        /// </summary>
        private void SubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility by directly manipulating the panel
            if (SubscriptionSubmenuPanel.Visibility == Visibility.Visible)
            {
                SubscriptionSubmenuPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close other submenus
                ExpandSubmenu(SubscriptionSubmenuPanel, SubscriptionArrowIcon);
            }
        }

        /// <summary>
        /// Handles Settings submenu toggle - expands/collapses Settings menu items
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility by directly manipulating the panel
            if (SettingsSubmenuPanel.Visibility == Visibility.Visible)
            {
                SettingsSubmenuPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close other submenus
                ExpandSubmenu(SettingsSubmenuPanel, SettingsArrowIcon);
            }
        }

        /// <summary>
        /// Handles changes to ViewModel properties to update sidebar visibility
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ActivePage changes re-evaluate the sidebar. Other property notifications are
            // ignored.
            if (e.PropertyName == nameof(MainViewModel.ActivePage))
            {
                UpdateSidebarForActivePage();
            }
        }

        /// <summary>
        /// Updates sidebar submenu visibility based on the active page
        /// </summary>
        private void UpdateSidebarForActivePage()
        {
            var viewModel = DataContext as MainViewModel;
            if (viewModel == null) return;

            // Page names are compared case-sensitively and must match exactly. Any other value,
            // including null, falls to the branch that collapses everything.
            var activePage = viewModel.ActivePage;

            // Automatically expand submenu if a child page is active
            if (activePage == "TestManage" || activePage == "TestResult" || activePage == "TestSettings")
            {
                // Expand Test submenu
                ExpandSubmenu(TestSubmenuPanel, TestArrowIcon);
            }
            else if (activePage == "ScorecardManage" || activePage == "ScorecardResult" || activePage == "ScorecardSettings")
            {
                // Expand Scorecard submenu
                ExpandSubmenu(ScorecardSubmenuPanel, ScorecardArrowIcon);
            }
            else if (activePage == "VirtualClassManage")
            {
                // Expand VirtualClass submenu
                ExpandSubmenu(VirtualClassSubmenuPanel, VirtualClassArrowIcon);
            }
            else if (activePage == "SubscriptionPackages" || activePage == "SubscriptionAccount")
            {
                // Expand Subscription submenu
                ExpandSubmenu(SubscriptionSubmenuPanel, SubscriptionArrowIcon);
            }
            else if (activePage == "SettingsServer" || activePage == "SettingsSMS" || activePage == "SettingsHelp")
            {
                // Expand Settings submenu
                ExpandSubmenu(SettingsSubmenuPanel, SettingsArrowIcon);
            }
            else
            {
                // Collapse all submenus for other pages
                TestSubmenuPanel.Visibility = Visibility.Collapsed;
                // This branch matches ExpandSubmenu's reset step, except that no panel is
                // reopened.
                ScorecardSubmenuPanel.Visibility = Visibility.Collapsed;
                VirtualClassSubmenuPanel.Visibility = Visibility.Collapsed;
                SubscriptionSubmenuPanel.Visibility = Visibility.Collapsed;
                SettingsSubmenuPanel.Visibility = Visibility.Collapsed;
                TestArrowIcon.Text = "▸";
                ScorecardArrowIcon.Text = "▸";
                VirtualClassArrowIcon.Text = "▸";
                SubscriptionArrowIcon.Text = "▸";
                SettingsArrowIcon.Text = "▸";
            }

            // Scroll to top when switching pages
            if (DashboardScrollViewer != null)
            {
                // This runs on every ActivePage change. During construction the scroll viewer may
                // not exist yet, hence the null check.
                DashboardScrollViewer.ScrollToVerticalOffset(0);
            }
        }

        /// <summary>
        /// Expands the specified submenu and updates its arrow icon
        /// </summary>
        private void ExpandSubmenu(StackPanel targetPanel, TextBlock targetArrow)
        {
            // Collapse all submenus first (including the target if it was open)
            TestSubmenuPanel.Visibility = Visibility.Collapsed;
            ScorecardSubmenuPanel.Visibility = Visibility.Collapsed;
            VirtualClassSubmenuPanel.Visibility = Visibility.Collapsed;
            SubscriptionSubmenuPanel.Visibility = Visibility.Collapsed;
            SettingsSubmenuPanel.Visibility = Visibility.Collapsed;

            // Reset all arrows to right-pointing
            TestArrowIcon.Text = "▸";
            ScorecardArrowIcon.Text = "▸";
            VirtualClassArrowIcon.Text = "▸";
            SubscriptionArrowIcon.Text = "▸";
            SettingsArrowIcon.Text = "▸";

            // Expand the target submenu and set its arrow to down
            targetPanel.Visibility = Visibility.Visible;
            // ExpandSubmenu keeps an accordion rule: at most one submenu is visible, and only its
            // arrow points down.
            targetArrow.Text = "▾";
        }

        /// <summary>
        /// Attaches popup handler when submenu is opened
        /// </summary>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // Handlers are re-attached when a submenu opens. This catches nested popups whose
                // templates did not exist yet when the window loaded.
                AttachPopupHandlerToMenuItem(menuItem);
            }
        }

        /// <summary>
        /// Handles Popup.Opened event for menu popups:
        /// 1. Removes borders from the popup content and makes separators transparent
        /// 2. Positions the popup below its menu item, kept within the window bounds
        /// </summary>
        private void Popup_Opened(object? sender, EventArgs e)
        {
            if (sender is not Popup popup)
                return;

            // Get the menu item from the dictionary or try to find it
            MenuItem? menuItem;
            // Popups opened before their deferred lookup ran are not in the map yet. In that case
            // the owning MenuItem is found by walking up the visual tree, and the result is
            // cached.
            if (!_popupMenuItemMap.TryGetValue(popup, out menuItem))
            {
                // Fallback: try to find parent menu item
                menuItem = FindParentMenuItem(popup);
                if (menuItem == null)
                    return;

                _popupMenuItemMap[popup] = menuItem;
            }

            var window = Window.GetWindow(menuItem);
            // Without a window to measure against, or without content to restyle, the popup keeps
            // its default placement and look.
            if (window == null || popup.Child == null)
                return;

            // Remove all borders from popup content
            RemoveAllBorders(popup.Child);

            // Set placement to Custom
            popup.Placement = PlacementMode.Custom;
            popup.PlacementTarget = menuItem;
            
            // Use CustomPlacement for manual positioning
            popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                double horizontalOffset = 0;
                // Offsets are measured from the PlacementTarget's top-left corner, so a vertical
                // offset of the target height puts the popup's top on the item's bottom edge.
                double verticalOffset = targetSize.Height; // Position below menu item

                // Get menu item's screen position
                var menuItemScreenPos = menuItem.PointToScreen(new Point(0, 0));
                var menuItemBottomLeft = menuItem.PointToScreen(new Point(0, targetSize.Height));
                var windowRect = window.PointToScreen(new Point(0, 0));

                // 1. Horizontal: align left edges with MenuItem
                double popupLeftX = menuItemScreenPos.X;
                double popupRightX = popupLeftX + popupSize.Width;
                double windowRightX = windowRect.X + window.ActualWidth;

                // If popup would exceed window right edge, shift it left
                if (popupRightX > windowRightX)
                {
                    // Shift left by exactly the overflow so the popup's right edge meets the
                    // window's right edge. Example: the item's left is at x=900 and the popup is
                    // 200 wide, so its right is at 1100. With the window right at 1000 the offset
                    // is -100. The left edge is not clamped, so a popup wider than the window
                    // still runs off the left side.
                    horizontalOffset = -(popupRightX - windowRightX);
                }

                // 2. Vertical: Place below, but check bottom boundary
                double popupBottomY = menuItemBottomLeft.Y + popupSize.Height;
                double windowBottomY = windowRect.Y + window.ActualHeight;

                // If popup would exceed bottom, place above
                if (popupBottomY > windowBottomY)
                {
                    // Check how much space is available above
                    double availableAbove = menuItemScreenPos.Y - windowRect.Y;
                    
                    // If there's enough space above, place above
                    if (availableAbove >= popupSize.Height)
                    {
                        // A negative offset equal to the popup height puts the popup's bottom edge
                        // on the menu item's top edge.
                        verticalOffset = -popupSize.Height;
                    }
                    else
                    {
                        // Not enough space above either, position to fit within window
                        // Place it as high as possible while staying within window
                        double overflow = popupBottomY - windowBottomY;
                        // Neither below nor above fits, so lift the popup just enough that its
                        // bottom meets the window bottom. Example: the item is 30 high with its
                        // bottom at y=700 and the popup is 300 high, so its bottom would be at
                        // 1000. With the window bottom at 900 the overflow is 100, giving an
                        // offset of 30 - 100 = -70 and a popup bottom of exactly 900. A popup
                        // taller than the window still runs past its top.
                        verticalOffset = targetSize.Height - overflow;
                    }
                }

                // Only one placement is returned, so WPF has no alternative position to fall back
                // to. The callback's offset argument is ignored.
                return new[]
                {
                    new CustomPopupPlacement(
                        new Point(horizontalOffset, verticalOffset),
                        PopupPrimaryAxis.Horizontal
                    )
                };
            };
            
            // Set default values (will be overridden by CustomPopupPlacementCallback)
            popup.HorizontalOffset = 0;
            // The callback ignores these offsets. Zeroing them leaves no leftover values from an
            // earlier open.
            popup.VerticalOffset = 0;

            // Update layout
            popup.UpdateLayout();
        }

        /// <summary>
        /// Finds the parent MenuItem of a PopupContent visual element
        /// </summary>
        private static MenuItem? FindParentMenuItem(DependencyObject? obj)
        {
            if (obj == null)
                return null;

            // The walk starts at the parent, so obj itself is never returned even if it is a
            // MenuItem.
            DependencyObject? current = VisualTreeHelper.GetParent(obj);
            while (current != null)
            {
                if (current is MenuItem menuItem)
                    return menuItem;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Removes all borders and set backgrounds for separators from popup content
        /// </summary>
        private static void RemoveAllBorders(DependencyObject? obj)
        {
            if (obj == null)
                return;

            // Remove borders from Border elements
            if (obj is Border border)
            {
                // Both the thickness and the brush are cleared, so a border the template later
                // re-thickens still draws nothing.
                border.BorderThickness = new Thickness(0);
                border.BorderBrush = Brushes.Transparent;
            }

            // Set background for separators and remove borders
            if (obj is Separator separator)
            {
                // Separators are made fully transparent, not just borderless.
                separator.Background = Brushes.Transparent;
                separator.BorderBrush = Brushes.Transparent;
            }

            // Recursively process child elements
            int childrenCount = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null)
                {
                    RemoveAllBorders(child);
                }
            }
        }

        // File > PC Client
        private async void TelteDorPCClientMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This is an async void handler, so every failure must be caught here. An exception
            // escaping it would be rethrown on the dispatcher instead of shown in a dialog.
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var fileDistribution = serviceProvider?.GetService(typeof(IFileDistributionService)) as IFileDistributionService;
                
                // A missing App or service provider ends up here too, because the chain yields
                // null.
                if (fileDistribution == null)
                {
                    ModernDialogService.ShowError("Error", "File distribution service is not available.", "OK");
                    return;
                }

                await fileDistribution.SavePCClientAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to save PC Client installer:\n{ex.Message}", "OK");
            }
        }

        // File > Android Client
        private void TelteDorAndroidClientMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ModernDialogService.ShowInfo(
                "Android App Coming Soon",
                "The TelteDor Android Client app will be available soon. Please check back later for updates.",
                "OK");
        }

        // File > Microsoft Visual C++ 2015-2022 Redistributable
        private async void MicrosoftRedistributableMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var fileDistribution = serviceProvider?.GetService(typeof(IFileDistributionService)) as IFileDistributionService;
                
                if (fileDistribution == null)
                {
                    ModernDialogService.ShowError("Error", "File distribution service is not available.", "OK");
                    return;
                }

                await fileDistribution.SaveRedistributableAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to save Microsoft Redistributable installer:\n{ex.Message}", "OK");
            }
        }

        // File > Exit
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This ends the whole application, not just this window.
            App.Current.Shutdown();
        }

        // Configuration > Candidate List Template
        private async void CandidateTemplateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var templateService = serviceProvider?.GetService(typeof(ITemplateService)) as ITemplateService;
                
                if (templateService == null)
                {
                    ModernDialogService.ShowError("Error", "Template service is not available.", "OK");
                    return;
                }

                await templateService.ExportCandidateTemplateAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to export candidate template:\n{ex.Message}", "OK");
            }
        }

        // Configuration > Test List Template
        private async void TestTemplateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var templateService = serviceProvider?.GetService(typeof(ITemplateService)) as ITemplateService;
                
                if (templateService == null)
                {
                    ModernDialogService.ShowError("Error", "Template service is not available.", "OK");
                    return;
                }

                await templateService.ExportTestTemplateAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to export test template:\n{ex.Message}", "OK");
            }
        }

        // Database > Backup Database
        private async void BackupDatabaseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var backupService = serviceProvider?.GetService(typeof(IDatabaseBackupService)) as IDatabaseBackupService;
                
                if (backupService == null)
                {
                    ModernDialogService.ShowError("Error", "Database backup service is not available.", "OK");
                    return;
                }

                await backupService.BackupDatabaseAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to backup database:\n{ex.Message}", "OK");
            }
        }

        // Database > Restore Backup
        private async void RestoreBackupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var backupService = serviceProvider?.GetService(typeof(IDatabaseBackupService)) as IDatabaseBackupService;
                
                if (backupService == null)
                {
                    ModernDialogService.ShowError("Error", "Database backup service is not available.", "OK");
                    return;
                }

                // Ask for confirmation before proceeding
                if (!ModernDialogService.ShowConfirmation(
                    "Restore Database Backup", 
                    "WARNING: This operation will replace the current database with the backup file.\n\nAll current data will be lost and replaced with the backup data.\n\nAre you sure you want to continue?", 
                    "Yes, Restore", 
                    "Cancel"))
                {
                    return;
                }

                // Show file dialog on UI thread
                Microsoft.Win32.OpenFileDialog? openDialog = null;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    openDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "PostgreSQL Backup (*.backup)|*.backup|SQL Files (*.sql)|*.sql|All Files (*.*)|*.*",
                        FilterIndex = 1,
                        Title = "Select Database Backup File"
                    };
                });

                string? backupFilePath = null;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (openDialog?.ShowDialog() == true)
                    {
                        backupFilePath = openDialog.FileName;
                    }
                });

                // A cancelled file dialog leaves the path null, so the restore is skipped.
                if (string.IsNullOrEmpty(backupFilePath))
                {
                    return;
                }

                // Start the restore process
                await backupService.RestoreBackupAsync(backupFilePath);
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to restore database backup:\n{ex.Message}", "OK");
            }
        }

        // Database > Clear Camera Records
        private async void ClearCameraRecordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                // The confirmation below is only asked once the service has resolved. Without the
                // service, the user sees the error instead of the prompt.
                var cleanupService = serviceProvider?.GetService(typeof(IDatabaseCleanupService)) as IDatabaseCleanupService;
                
                if (cleanupService == null)
                {
                    ModernDialogService.ShowError("Error", "Database cleanup service is not available.", "OK");
                    return;
                }

                // Ask for confirmation before proceeding
                if (!ModernDialogService.ShowConfirmation(
                    "Clear Camera Records", 
                    "This operation will delete all camera recording records from the database.\n\nAre you sure you want to continue?", 
                    "Yes, Clear", 
                    "Cancel"))
                {
                    return;
                }

                await cleanupService.ClearCameraRecordsAsync();
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to clear camera records:\n{ex.Message}", "OK");
            }
        }

        // Update > Check Update
        private async void CheckUpdateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var updateService = serviceProvider?.GetService(typeof(IUpdateService)) as IUpdateService;
                
                if (updateService == null)
                {
                    ModernDialogService.ShowError("Error", "Update service is not available.", "OK");
                    return;
                }

                var updateInfo = await updateService.CheckForUpdatesAsync();

                // The error message is checked before IsUpdateAvailable. When an error is
                // reported, the availability flag is not looked at.
                if (!string.IsNullOrEmpty(updateInfo.ErrorMessage))
                {
                    ModernDialogService.ShowError("Update Check Failed", 
                        updateInfo.ErrorMessage, "OK");
                    return;
                }

                if (updateInfo.IsUpdateAvailable)
                {
                    var message = $"An update is available!\n\n" +
                                $"Current Version: {updateInfo.CurrentVersion}\n" +
                                $"Latest Version: {updateInfo.LatestVersion}\n\n" +
                                (string.IsNullOrEmpty(updateInfo.ReleaseNotes) ? "" : $"Release Notes:\n{updateInfo.ReleaseNotes}\n\n") +
                                "Would you like to download and install the update?";
                    
                    // The download starts only if the user accepts and a DownloadUrl is present.
                    // If the URL is missing, accepting does nothing.
                    if (ModernDialogService.ShowConfirmation(
                        "Update Available",
                        message,
                        "Download & Install",
                        "Later") && !string.IsNullOrEmpty(updateInfo.DownloadUrl))
                    {
                        // Create and show download dialog
                        await DownloadAndInstallUpdate(updateService, updateInfo);
                    }
                }
                else
                {
                    ModernDialogService.ShowInfo(
                        "No Updates Available",
                        $"You are running the latest version.\n\nCurrent Version: {updateInfo.CurrentVersion}",
                        "OK");
                }
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to check for updates:\n{ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Downloads and installs an update with progress dialog
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndInstallUpdate(IUpdateService updateService, UpdateCheckResult updateInfo)
        {
            try
            {
                var downloadDialog = new UpdateDownloadDialog
                {
                    Owner = this
                };
                
                downloadDialog.SetVersionInfo(updateInfo.CurrentVersion ?? "Unknown", updateInfo.LatestVersion ?? "Unknown");
                downloadDialog.DownloadUrl = updateInfo.DownloadUrl;
                
                downloadDialog.StartDownload(async (progress, cancellationToken) =>
                {
                    // The null-forgiving operator relies on the caller having checked that
                    // DownloadUrl is not empty.
                    var result = await updateService.DownloadUpdateAsync(updateInfo.DownloadUrl!, progress, cancellationToken);
                    return (result.Success, result.FilePath, result.FileSizeBytes, result.ErrorMessage);
                });
                
                // ShowDialog blocks this method until the dialog closes. The download was handed
                // to the dialog before it was shown.
                var dialogResult = downloadDialog.ShowDialog();
                
                // Installing needs both a true dialog result and the user's choice to install now.
                if (dialogResult == true && downloadDialog.InstallNow)
                {
                    var installerPath = downloadDialog.GetInstallerPath();
                    if (!string.IsNullOrEmpty(installerPath))
                    {
                        // A true result means "Silent Install" was picked. Closing or picking
                        // "Normal Install" gives false.
                        var silentInstall = ModernDialogService.ShowConfirmation(
                            "Installation Options",
                            "Would you like to run a silent installation?\n\n" +
                            "• Silent: Installs automatically with minimal interaction\n" +
                            "• Normal: Shows the installation wizard for customization",
                            "Silent Install",
                            "Normal Install");

                        updateService.LaunchInstallerAndExit(installerPath, silentInstall);
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches failures from launching the installer, which then show under
                // the download error title.
                ModernDialogService.ShowError("Download Error", $"Failed to download update:\n{ex.Message}", "OK");
            }
        }

        // Help > Introduction
        private void IntroductionTutorialMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenTutorialUrl("Introduction");
        }

        // Help > Networking
        private void NetworkingTutorialMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenTutorialUrl("Networking");
        }

        // Help > Client Updates
        private void ClientUpdatesTutorialMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenTutorialUrl("ClientUpdates");
        }

        // Help > Admin Updates
        private void AdminUpdatesTutorialMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenTutorialUrl("AdminUpdates");
        }

        // Help > Content
        private void ContentTutorialMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenTutorialUrl("Content");
        }

        /// <summary>
        /// Opens a tutorial URL from appsettings.json configuration
        /// </summary>
        private void OpenTutorialUrl(string tutorialKey)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var urlConfig = serviceProvider?.GetService(typeof(UrlConfigurationService)) as UrlConfigurationService;
                var configuration = serviceProvider?.GetService(typeof(IConfiguration)) as IConfiguration;
                
                string url;
                // The configured URL is used only when both services resolve. Otherwise the static
                // default base URL is used.
                if (urlConfig != null && configuration != null)
                {
                    // Get URL from appsettings.json: Tutorials:{tutorialKey}
                    var configuredUrl = configuration[$"Tutorials:{tutorialKey}"];
                    if (!string.IsNullOrEmpty(configuredUrl))
                    {
                        url = urlConfig.GetUrl(configuredUrl);
                    }
                    else
                    {
                        // Fallback to default tutorial URLs
                        var tutorialPath = tutorialKey.ToLower().Replace(" ", "-");
                        url = $"{urlConfig.BaseUrl}/tutorials/{tutorialPath}";
                    }
                }
                else
                {
                    // Fallback to default tutorial URLs
                    var baseUrl = UrlConfigurationService.DefaultBaseUrl;
                    var tutorialPath = tutorialKey.ToLower().Replace(" ", "-");
                    url = $"{baseUrl}/tutorials/{tutorialPath}";
                }
                
                // UseShellExecute must be true so the URL opens in the default browser. On .NET
                // Core it defaults to false, and starting a URL as an executable would fail.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ModernDialogService.ShowError("Error", $"Failed to open tutorial:\n{ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Handles snackbar close button click to clear all messages
        /// </summary>
        private void SnackbarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // This drops every queued message, not just the one currently shown.
            MainSnackbar?.MessageQueue?.Clear();
        }

        /// <summary>
        /// Opens the login page when the Renew Subscription button is clicked
        /// </summary>
        private void RenewSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                var urlConfig = serviceProvider?.GetService(typeof(UrlConfigurationService)) as UrlConfigurationService;
                
                // If the configuration service is not registered, the static default login URL is
                // used.
                var loginUrl = urlConfig != null ? urlConfig.LoginUrl : UrlConfigurationService.DefaultLoginUrl;
                
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = loginUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error opening login page: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
