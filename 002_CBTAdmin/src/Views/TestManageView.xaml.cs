/*
 * Connects the test management screen's buttons, filters and per-row action menus to a
 * TestManageViewModel, which it finds through DataContext each time a handler runs. A handler that
 * needs the view model does nothing if DataContext is not a TestManageViewModel. Each row's action
 * button opens its own ContextMenu and sets itself as that menu's PlacementTarget. The menu item
 * handlers then follow MenuItem.Parent to the ContextMenu, then PlacementTarget to that button,
 * and read the Exam from the button's Tag. The import button is separate: it resolves services
 * from the App's service provider and opens a modal import dialog whose completion callback
 * reloads the test list.
 */
using CBT.Admin.ViewModels;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CBT.Admin.Views
{
    public partial class TestManageView : UserControl
    {
        /// <summary>
        /// Nothing here sets DataContext, so each handler checks its type when it runs rather than
        /// relying on it once.
        /// </summary>
        public TestManageView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds an ImportExamsViewModel from services resolved at click time and shows it in a
        /// modal ImportExamsDialog; the test list is refreshed only through the callback handed to
        /// that view model.
        /// </summary>
        private void ImportTestButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns silently when the running application is not App or it has no service
                // provider, so no dialog and no message appear.
                var app = Application.Current as App;
                if (app == null) return;

                var serviceProvider = app.GetServiceProvider();
                if (serviceProvider == null) return;

                // GetService returns null for an unregistered type, and the as-casts give null on
                // a type mismatch; the first two results are passed on with the null-forgiving
                // operator, the last two as they are.
                var unitOfWork = serviceProvider.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
                var toastService = serviceProvider.GetService(typeof(IToastService)) as IToastService;
                var userContextService = serviceProvider.GetService(typeof(IUserContextService)) as IUserContextService;
                var subscriptionAccountService = serviceProvider.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;

                var viewModel = new ImportExamsViewModel(
                    unitOfWork!,
                    toastService!,
                    async () =>
                    {
                        if (DataContext is TestManageViewModel vm)
                        {
                            await vm.LoadTestsAsync();
                        }
                    },
                    userContextService,
                    subscriptionAccountService);

                var dialog = new ImportExamsDialog(viewModel);
                // Prefers an active window other than the new dialog as owner, then MainWindow; if
                // both are null, Owner stays unset and the dialog is shown without one.
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                    ?? Application.Current?.MainWindow;
                if (owner != null)
                    dialog.Owner = owner;
                // ShowDialog blocks this handler until the dialog closes, so exceptions raised
                // while it is open also reach the catch below.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any exception from service lookup, view-model construction or the dialog is
                // shown in a message box instead of propagating out of the click handler.
                MessageBox.Show($"Error opening import dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is TestManageViewModel viewModel)
            {
                // The task from ExecuteAsync is not awaited, so the handler returns at once while
                // the command continues on its own.
                viewModel.CreateTestCommand.ExecuteAsync(null);
            }
        }

        private void ViewTestButton_Click(object sender, RoutedEventArgs e)
        {
            // Shows a fixed information message and makes no call to the view model.
            MessageBox.Show(
                "View Test dialog will open here.\n\n" +
                "You will be able to see detailed information about the test including:\n" +
                "- Test details and settings\n" +
                "- List of questions\n" +
                "- Duration and scoring\n" +
                "- Access settings\n" +
                "- Statistics and usage",
                "View Test",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void EditTestButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Edit Test dialog will open here.\n\n" +
                "You will be able to modify test information including:\n" +
                "- Test name and description\n" +
                "- Questions (add/remove/reorder)\n" +
                "- Duration and settings\n" +
                "- Access controls\n" +
                "- Scoring configurations",
                "Edit Test",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void DeleteTestButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the Yes choice leads to the second message; No closes the prompt with nothing
            // further done.
            var result = MessageBox.Show(
                "Are you sure you want to delete this test?\n\n" +
                "This action cannot be undone. All test data, questions, and results will be permanently removed.",
                "Delete Test",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                MessageBox.Show(
                    "Test deleted successfully.\n\n(Placeholder functionality - no actual deletion performed)",
                    "Test Deleted",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            // This handler does no bounds check of its own at the first page; the command runs
            // whatever the current page is.
            if (DataContext is TestManageViewModel viewModel)
            {
                viewModel.GoToPreviousPageCommand.Execute(null);
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            // As with the previous-page handler, there is no check here for being on the last
            // page.
            if (DataContext is TestManageViewModel viewModel)
            {
                viewModel.GoToNextPageCommand.Execute(null);
            }
        }

        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be a boxed int; a string Tag such as "3" does not match the pattern, so
            // the click is ignored.
            if (sender is Button button && button.Tag is int pageNumber)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.GoToPageCommand.Execute(pageNumber);
                }
            }
        }

        private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                // Page size comes from the item's Tag as text: Tag "25" sets PageSize to 25, while
                // a missing or non-numeric Tag leaves PageSize unchanged.
                var tag = item.Tag as string;
                // If the event fires while DataContext is not yet a TestManageViewModel, the
                // chosen size is not applied, and nothing here applies it later.
                if (tag != null && int.TryParse(tag, out int pageSize) && DataContext is TestManageViewModel viewModel)
                {
                    viewModel.PageSize = pageSize;
                }
            }
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && DataContext is TestManageViewModel viewModel && comboBox.SelectedItem is ComboBoxItem item)
            {
                // A null Tag clears the status filter by setting SelectedStatus to null.
                if (item.Tag == null)
                {
                    viewModel.SelectedStatus = null;
                    return;
                }

                var tag = item.Tag as string;
                // bool.TryParse ignores case, so "True" and "false" both set the filter; any other
                // text leaves SelectedStatus as it was.
                if (tag != null && bool.TryParse(tag, out bool status))
                {
                    viewModel.SelectedStatus = status;
                }
            }
        }

        private void ExamModeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && DataContext is TestManageViewModel viewModel && comboBox.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag == null)
                {
                    viewModel.SelectedExamMode = null;
                    return;
                }

                // Unlike the status filter, the Tag must already be an ExamMode value, not text; a
                // string Tag is neither null nor ExamMode, so it leaves SelectedExamMode
                // unchanged.
                if (item.Tag is ExamMode mode)
                {
                    viewModel.SelectedExamMode = mode;
                }
            }
        }

        private void ActionMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button, or a button with no ContextMenu, makes the click do
            // nothing.
            var button = sender as Button;
            if (button?.ContextMenu != null)
            {
                // Setting PlacementTarget is what lets every menu item handler below find the
                // row's Exam, by reading the Tag of this button.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Every menu item handler below walks the same chain from the clicked item: Parent to the
        /// ContextMenu, then PlacementTarget to the button, then Tag as an Exam. If the item sits
        /// in a submenu, its Parent is a MenuItem, not the ContextMenu, so the chain yields null
        /// and the warning is shown.
        /// </summary>
        private void EditTestMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            // The warning appears only when no Exam is found; when an Exam is found but
            // DataContext is not the view model, the click does nothing and shows nothing.
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    // The task is not awaited, so the handler returns before the edit command
                    // finishes.
                    viewModel.EditTestCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Uses the same PlacementTarget and Tag lookup as the edit handler and sends the Exam to
        /// ManageQuestionsCommand.
        /// </summary>
        private void ManageQuestionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.ManageQuestionsCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void PublishTestMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    // Not awaited; any dialog or confirmation the publish command shows runs after
                    // this handler has returned.
                    viewModel.PublishTestCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same lookup; the Exam found on the row button is handed to ViewResultsCommand.
        /// </summary>
        private void ViewResultsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.ViewResultsCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same lookup; the Exam is passed to UpdateDurationCommand without being awaited.
        /// </summary>
        private void DurationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.UpdateDurationCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Declared async void so it can await the delete command. The handler resumes only after
        /// that task completes, and an exception from the task is rethrown here on the UI context.
        /// </summary>
        private async void DeleteTestMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    // Awaiting means a second click can start another delete while the first is
                    // still in progress, since this handler does not block the menu.
                    await viewModel.DeleteTestCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same lookup; the Exam goes to ViewAccreditationCommand.
        /// </summary>
        private void AccreditationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.ViewAccreditationCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same lookup; the Exam goes to SendSMSCommand without awaiting.
        /// </summary>
        private void SendSMSMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.SendSMSCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The online and local handlers differ only in the command they call; both read the Exam
        /// the same way.
        /// </summary>
        private void MakeTestOnlineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.MakeTestOnlineCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void MakeTestLocalMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.MakeTestLocalCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same lookup as the other menu handlers; the Exam goes to ViewWebcamSnapshotsCommand, and
        /// the task is not awaited.
        /// </summary>
        private void ViewWebcamSnapshotsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            
            if (button?.Tag is Exam exam)
            {
                if (DataContext is TestManageViewModel viewModel)
                {
                    viewModel.ViewWebcamSnapshotsCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show(
                    "Please select a test from the list first.",
                    "No Test Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
