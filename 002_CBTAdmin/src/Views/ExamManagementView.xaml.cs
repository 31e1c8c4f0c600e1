/*
 * Code-behind for the exam list. It loads exams on Loaded and forwards paging, page-size, filter
 * and row-action clicks to the ExamManagementViewModel in DataContext, doing nothing when
 * DataContext is another type. The import button builds an ImportExamsViewModel from the
 * application's service provider and opens it as a modal dialog whose callback reloads the list.
 * Row actions depend on the action button's Tag holding the exam and on the context menu's
 * PlacementTarget being set to that button when it opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;
using Microsoft.Win32;
using OfficeOpenXml;
using ExamModel = CBT.Shared.Models.Exam;

namespace CBT.Admin.Views
{
    public partial class ExamManagementView : UserControl
    {
        public ExamManagementView()
        {
            InitializeComponent();
            Loaded += ExamManagementView_Loaded;
        }

        private async void ExamManagementView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ExamManagementViewModel viewModel)
            {
                await viewModel.LoadExamsAsync();
            }
        }

        private void ImportExamButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns silently when the running application is not App or exposes no provider.
                var serviceProvider = (Application.Current as App)?.GetServiceProvider();
                if (serviceProvider == null) return;

                // The unit of work is asserted non-null, while the toast, user-context and
                // subscription services are passed on as resolved, possibly null.
                var viewModel = new ImportExamsViewModel(
                    (serviceProvider.GetService(typeof(CBT.Data.UnitOfWork.IUnitOfWork)) as CBT.Data.UnitOfWork.IUnitOfWork)!,
                    serviceProvider.GetService(typeof(CBT.Admin.Services.IToastService)) as CBT.Admin.Services.IToastService,
                    async () =>
                    {
                        // Callback handed to the import view model; when invoked it reloads the
                        // list from whatever DataContext the view has at that time.
                        if (DataContext is ExamManagementViewModel vm)
                        {
                            await vm.LoadExamsAsync();
                        }
                    },
                    serviceProvider.GetService(typeof(CBT.Admin.Services.IUserContextService)) as CBT.Admin.Services.IUserContextService,
                    serviceProvider.GetService(typeof(CBT.Admin.Services.ISubscriptionAccountService)) as CBT.Admin.Services.ISubscriptionAccountService);

                // Owned by the window hosting this control; ShowDialog blocks until the import
                // dialog closes.
                var dialog = new ImportExamsDialog(viewModel) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure while resolving services or building and showing the dialog is
                // reported here instead of escaping the click handler.
                MessageBox.Show($"Error opening import dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ExamManagementViewModel viewModel)
            {
                viewModel.GoToPreviousPageCommand.Execute(null);
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ExamManagementViewModel viewModel)
            {
                viewModel.GoToNextPageCommand.Execute(null);
            }
        }

        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The page number comes from the button's Tag, which must be a boxed int above zero; a
            // string Tag such as "3" is ignored.
            if (sender is Button button && button.Tag is int page && page > 0)
            {
                if (DataContext is ExamManagementViewModel viewModel)
                {
                    viewModel.GoToPageCommand.Execute(page);
                }
            }
        }

        private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                // The item's Tag must be a numeric string: "25" sets PageSize to 25, and any other
                // Tag leaves the page size unchanged.
                if (item.Tag is string tagValue && int.TryParse(tagValue, out int pageSize))
                {
                    if (DataContext is ExamManagementViewModel viewModel)
                    {
                        viewModel.PageSize = pageSize;
                    }
                }
            }
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && DataContext is ExamManagementViewModel viewModel)
            {
                if (comboBox.SelectedItem is ComboBoxItem item)
                {
                    // A null Tag means no status filter; a Tag of "True" or "False" is parsed,
                    // ignoring case, into that status, and anything else leaves the filter as it
                    // was.
                    if (item.Tag is null)
                    {
                        viewModel.SelectedStatus = null;
                    }
                    else if (item.Tag is string tagValue && bool.TryParse(tagValue, out bool status))
                    {
                        viewModel.SelectedStatus = status;
                    }
                }
            }
        }

        private void ExamModeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && DataContext is ExamManagementViewModel viewModel)
            {
                if (comboBox.SelectedItem is ComboBoxItem item)
                {
                    // Unlike the status filter, a non-null Tag must already be an ExamMode value;
                    // a string Tag is not parsed and is ignored.
                    if (item.Tag is null)
                    {
                        viewModel.SelectedExamMode = null;
                    }
                    else if (item.Tag is ExamMode examMode)
                    {
                        viewModel.SelectedExamMode = examMode;
                    }
                }
            }
        }

        private void ActionMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                // Setting the button as PlacementTarget anchors the menu below it and also lets
                // the menu item handlers find the button, and through it the exam, later.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private async void EditExamMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Walks from the clicked item to its parent ContextMenu, then to the button the menu
            // was opened on, then to the exam in that button's Tag; this works only when the item
            // is a direct child of the menu.
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            var exam = button?.Tag as ExamModel;
            
            if (exam != null)
            {
                if (DataContext is ExamManagementViewModel viewModel)
                {
                    await viewModel.EditExamCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                // Reached whenever any link in that chain is missing, not only when no row was
                // chosen.
                MessageBox.Show("Please select an exam from the list first.", "No Exam Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void DeleteExamMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var button = contextMenu?.PlacementTarget as Button;
            var exam = button?.Tag as ExamModel;
            
            if (exam != null)
            {
                if (DataContext is ExamManagementViewModel viewModel)
                {
                    await viewModel.DeleteExamCommand.ExecuteAsync(exam);
                }
            }
            else
            {
                MessageBox.Show("Please select an exam from the list first.", "No Exam Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

    }
}
