/*
 * Code-behind for a candidate management control that turns button clicks and combo box selections
 * into calls on the UserManagementViewModel held in DataContext. Each handler reads DataContext
 * when its event fires and does nothing, or shows a message, if that is not a
 * UserManagementViewModel. The import and passport upload dialogs are built here from services
 * resolved through the application's service provider. Each is given a callback that reloads the
 * user list through LoadUsersAsync, and the dialog's view model decides when to call it. Row
 * buttons carry their User in Tag, and the filter combo boxes mix items declared in markup with
 * class names appended at load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;

namespace CBT.Admin.Views
{
    public partial class UserManagementView : UserControl
    {
        public UserManagementView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds an import view model from services resolved at click time and shows it in a modal
        /// dialog. It returns silently when the running application is not CBT.Admin.App or has no
        /// service provider.
        /// </summary>
        private void ImportCandidateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as CBT.Admin.App;
                if (app == null) return;

                var serviceProvider = app.GetServiceProvider();
                if (serviceProvider == null) return;

                // IServiceProvider.GetService returns null for an unregistered type, and the
                // as-casts give null for an unexpected type; these values reach the view model
                // without being checked here.
                var unitOfWork = serviceProvider.GetService(typeof(CBT.Data.UnitOfWork.IUnitOfWork)) as CBT.Data.UnitOfWork.IUnitOfWork;
                var toastService = serviceProvider.GetService(typeof(CBT.Admin.Services.IToastService)) as CBT.Admin.Services.IToastService;
                var subscriptionAccountService = serviceProvider.GetService(typeof(CBT.Admin.Services.ISubscriptionAccountService)) as CBT.Admin.Services.ISubscriptionAccountService;
                
                // The callback reads DataContext when it runs, not when it is created, so it
                // refreshes whichever view model the control holds at that moment and skips the
                // reload if there is none.
                var viewModel = new CBT.Admin.ViewModels.ImportCandidatesViewModel(
                    unitOfWork,
                    toastService,
                    async () =>
                    {
                        // Refresh the user list after successful import
                        var userManagementVm = DataContext as CBT.Admin.ViewModels.UserManagementViewModel;
                        if (userManagementVm != null)
                        {
                            await userManagementVm.LoadUsersAsync();
                        }
                    },
                    subscriptionAccountService);

                // Instantiate dialog first so we can compare and use it as owner
                var dialog = new CBT.Admin.Views.ImportCandidatesDialog(viewModel);

                // Choose an owner that is Active and not the dialog itself and actually visible
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog);
                // If no other window is active, for example when focus has left the application,
                // MainWindow is used as the owner instead.
                owner ??= Application.Current?.MainWindow;

                // WPF throws if Owner is set to a window that has never been shown, and the
                // IsVisible check avoids that. When no suitable owner is found, the dialog still
                // opens, just without an owner.
                if (owner != null && !ReferenceEquals(owner, dialog) && owner.IsVisible)
                {
                    dialog.Owner = owner;
                }

                // ShowDialog blocks until the dialog closes. An exception thrown while building or
                // showing the dialog is caught below.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // When there is no inner exception, the second interpolated part is empty, so the
                // message ends in two blank lines.
                MessageBox.Show($"Error opening import dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Export is handled entirely by the view model's command. Unlike most handlers here, a
        /// missing view model produces a warning box instead of doing nothing.
        /// </summary>
        private void ExportCandidateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as CBT.Admin.ViewModels.UserManagementViewModel;
                if (viewModel != null)
                {
                    // Execute the export command in the ViewModel
                    viewModel.ExportCandidatesCommand.Execute(null);
                }
                else
                {
                    MessageBox.Show("Unable to access candidate data. Please ensure the candidate list is loaded.",
                        "Export Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting candidates: {ex.Message}\n\n{ex.InnerException?.Message}",
                    "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Follows the same steps as the import handler, but the upload view model takes no
        /// subscription account service.
        /// </summary>
        private void UploadPassportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as CBT.Admin.App;
                if (app == null) return;

                var serviceProvider = app.GetServiceProvider();
                if (serviceProvider == null) return;

                var unitOfWork = serviceProvider.GetService(typeof(CBT.Data.UnitOfWork.IUnitOfWork)) as CBT.Data.UnitOfWork.IUnitOfWork;
                var toastService = serviceProvider.GetService(typeof(CBT.Admin.Services.IToastService)) as CBT.Admin.Services.IToastService;
                
                // The callback reloads the user list through whatever view model DataContext holds
                // when it runs.
                var viewModel = new CBT.Admin.ViewModels.UploadPassportsViewModel(
                    unitOfWork,
                    toastService,
                    async () =>
                    {
                        // Refresh the user list after successful upload
                        var userManagementVm = DataContext as CBT.Admin.ViewModels.UserManagementViewModel;
                        if (userManagementVm != null)
                        {
                            await userManagementVm.LoadUsersAsync();
                        }
                    });

                // Instantiate dialog first so we can compare and use it as owner
                var dialog = new CBT.Admin.Views.UploadPassportsDialog(viewModel);

                // Choose an owner that is Active and not the dialog itself and actually visible
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog);
                owner ??= Application.Current?.MainWindow;

                // The dialog gets an owner only if the candidate window is visible, since WPF
                // rejects a never-shown window as owner.
                if (owner != null && !ReferenceEquals(owner, dialog) && owner.IsVisible)
                {
                    dialog.Owner = owner;
                }

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening upload dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only shows an information box listing the intended fields; no candidate is created and
        /// the view model is not touched.
        /// </summary>
        private void AddCandidateButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Add Candidate dialog will open here.\n\nYou will be able to create a new candidate with:\n" +
                          "- Full Name\n" +
                          "- Email\n" +
                          "- Class/Level\n" +
                          "- Registration Number\n" +
                          "- Status",
                          "Add Candidate",
                          MessageBoxButton.OK,
                          MessageBoxImage.Information);
        }

        /// <summary>
        /// The clicked button's Tag must hold the row's User. Any other sender, or a Tag of another
        /// type, makes the click do nothing.
        /// </summary>
        private void ViewCandidateButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the candidate from the button's tag (set in XAML binding)
            if (sender is Button button && button.Tag is User candidate)
            {
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    viewModel.ViewUserCommand.Execute(candidate);
                }
            }
        }

        /// <summary>
        /// The view model is checked first here, so the "please select" message appears only when a
        /// view model exists but the button carries no User.
        /// </summary>
        private void EditCandidateButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as UserManagementViewModel;
            if (viewModel != null)
            {
                // Get the candidate from the button's tag (set in XAML binding)
                if (sender is Button button && button.Tag is User candidate)
                {
                    viewModel.EditUserCommand.Execute(candidate);
                }
                else
                {
                    // Fallback: show message if no candidate is tagged
                    MessageBox.Show("Please select a candidate from the list to edit.\n\n(Note: This will work fully when the candidate list uses data binding)",
                                  "Edit Candidate",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Passes the tagged User to the SMS command and ignores clicks without one.
        /// </summary>
        private void SendSMSButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the candidate from the button's tag (set in XAML binding)
            if (sender is Button button && button.Tag is User candidate)
            {
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    viewModel.SendSMSCommand.Execute(candidate);
                }
            }
        }

        /// <summary>
        /// Passes the tagged User to the biometrics command and ignores clicks without one.
        /// </summary>
        private void BiometricsButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the candidate from the button's tag (set in XAML binding)
            if (sender is Button button && button.Tag is User candidate)
            {
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    viewModel.ManageBiometricsCommand.Execute(candidate);
                }
            }
        }

        /// <summary>
        /// The page size comes from the selected ComboBoxItem's string Tag. For example, Tag "25"
        /// parses to 25 and sets PageSize to 25, while a missing or non-numeric Tag leaves PageSize
        /// as it was.
        /// </summary>
        private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem item)
                {
                    if (item.Tag is string tag && int.TryParse(tag, out int pageSize))
                    {
                        // Update via ViewModel
                        var viewModel = this.DataContext as UserManagementViewModel;
                        if (viewModel != null)
                        {
                            viewModel.PageSize = pageSize;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Class names are appended only while the box holds exactly one item, the "All Classes"
        /// entry from markup. This stops a repeated Loaded event from adding the names twice. Names
        /// added to AvailableClassNames after the first fill are not picked up.
        /// </summary>
        private void ClassNameFilterComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Populate with available class names from ViewModel
            if (sender is ComboBox comboBox)
            {
                var viewModel = DataContext as UserManagementViewModel;
                // If AvailableClassNames is empty at this point, Count stays 1, so a later Loaded
                // event will try to fill the box again.
                if (viewModel != null && comboBox.Items.Count == 1)
                {
                    // Only the "All Classes" item is present; append the class names
                    foreach (var className in viewModel.AvailableClassNames)
                    {
                        comboBox.Items.Add(className);
                    }
                }
            }
        }

        /// <summary>
        /// Selected items come in two kinds: the markup ComboBoxItem with a null Tag, which clears
        /// the filter, and appended plain strings, which set it. A ComboBoxItem with a non-null Tag
        /// matches neither case and leaves SelectedClassName unchanged.
        /// </summary>
        private void ClassNameFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    // Check if this is the "All Classes" item (Tag is null)
                    if (comboBox.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag == null)
                    {
                        viewModel.SelectedClassName = null; // Clear filter
                        return;
                    }

                    // For dynamically added items, the item is the class name
                    string className = comboBox.SelectedItem as string;
                    // className is null when the selection is cleared or when the selected item is
                    // a tagged ComboBoxItem, and in both cases the filter keeps its previous
                    // value.
                    if (className != null)
                    {
                        viewModel.SelectedClassName = className;
                    }
                }
            }
        }

        /// <summary>
        /// A null Tag means every status, and a bool Tag filters on active or inactive. A Tag of
        /// any other type leaves SelectedStatus unchanged.
        /// </summary>
        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    // Get the selected status from the ComboBox item's Tag
                    if (comboBox.SelectedItem is ComboBoxItem item)
                    {
                        if (item.Tag == null)
                        {
                            viewModel.SelectedStatus = null; // Clear filter - All Status
                        }
                        else if (item.Tag is bool isActive)
                        {
                            viewModel.SelectedStatus = isActive;
                        }
                    }
                }
            }
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as UserManagementViewModel;
            if (viewModel != null)
            {
                // Execute is called directly without consulting CanExecute, so any limit at the
                // first page must be enforced inside the command.
                viewModel.GoToPreviousPageCommand.Execute(null);
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as UserManagementViewModel;
            if (viewModel != null)
            {
                // As with the previous page, the command runs without a CanExecute check, so it
                // must handle being on the last page.
                viewModel.GoToNextPageCommand.Execute(null);
            }
        }

        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The page number comes from the button's Tag. Ellipsis entries use -1 (the value
            // IsCurrentPageConverter treats as non-current), so the check for a number greater
            // than 0 drops them: Tag 3 goes to page 3, while Tag -1 or 0 does nothing.
            if (sender is Button button && button.Tag is int pageNumber && pageNumber > 0)
            {
                // Navigate to the clicked page
                var viewModel = this.DataContext as UserManagementViewModel;
                if (viewModel != null)
                {
                    viewModel.GoToPageCommand.Execute(pageNumber);
                }
            }
        }
    }
}
