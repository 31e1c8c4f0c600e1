/*
 * Code-behind for a WPF staff management screen that turns control events into changes on a
 * StaffManagementViewModel taken from DataContext. Filter and page-size combo boxes carry their
 * values in item Tags: a UserRole, a bool as text, or a page size as text. These are parsed and
 * written to view model properties. Row buttons pass the User in their Tag to the view, edit and
 * reset-password commands, and paging buttons run the navigation commands. If DataContext is not
 * that view model, every handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;

namespace CBT.Admin.Views;

public partial class StaffManagementView : UserControl
{
    public StaffManagementView()
    {
        InitializeComponent();
        // DataContext is usually inherited after construction, so matching the page-size combo to
        // the view model waits until Loaded.
        this.Loaded += StaffManagementView_Loaded;
    }

    private void StaffManagementView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StaffManagementViewModel viewModel && PageSizeComboBox != null)
        {
            foreach (ComboBoxItem item in PageSizeComboBox.Items)
            {
                // For example, an item tagged "25" is selected when PageSize is 25. If no Tag
                // matches, the current selection is left as it is.
                if (item.Tag is string tag && int.TryParse(tag, out int sizeValue) && sizeValue == viewModel.PageSize)
                {
                    // Setting SelectedItem raises SelectionChanged, which writes the same size
                    // back to PageSize.
                    PageSizeComboBox.SelectedItem = item;
                    break;
                }
            }
        }
    }

    private void RoleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && DataContext is StaffManagementViewModel viewModel)
        {
            if (comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // Only items whose Tag is a UserRole enum value filter. Any other Tag, including a
                // plain string, clears the filter.
                if (selectedItem.Tag is UserRole selectedRole)
                {
                    viewModel.SelectedRoleFilter = selectedRole;
                }
                else
                {
                    viewModel.SelectedRoleFilter = null; // "All Roles"
                }
            }
        }
    }

    private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && DataContext is StaffManagementViewModel viewModel)
        {
            if (comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // A Tag of "true" or "False" parses, since bool.TryParse ignores case. Any other
                // text clears the filter.
                if (selectedItem.Tag is string tagText && bool.TryParse(tagText, out bool statusValue))
                {
                    viewModel.SelectedStatusFilter = statusValue;
                }
                else
                {
                    viewModel.SelectedStatusFilter = null; // "All Statuses"
                }
            }
        }
    }
    
    private void ViewStaffButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is User staffMember && DataContext is StaffManagementViewModel viewModel)
        {
            viewModel.ViewStaffCommand.Execute(staffMember);
        }
    }

    private void EditStaffButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is User staffMember && DataContext is StaffManagementViewModel viewModel)
        {
            viewModel.EditStaffCommand.Execute(staffMember);
        }
    }

    private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is User staffMember && DataContext is StaffManagementViewModel viewModel)
        {
            viewModel.ResetPasswordCommand.Execute(staffMember);
        }
    }

    private void PageSizeComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox comboBox && DataContext is StaffManagementViewModel viewModel)
        {
            // Same matching as the control's Loaded handler, so whichever runs second finds the
            // same item.
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.Tag is string tag && int.TryParse(tag, out int sizeValue) && sizeValue == viewModel.PageSize)
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }
    }

    private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
        {
            // A Tag that is not an integer is ignored, and PageSize keeps its value.
            if (selectedItem.Tag is string tag && int.TryParse(tag, out int selectedPageSize))
            {
                if (DataContext is StaffManagementViewModel viewModel)
                {
                    viewModel.PageSize = selectedPageSize;
                }
            }
        }
    }

    private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StaffManagementViewModel viewModel)
        {
            // Execute is called without asking CanExecute, so any check at the first page rests
            // with the command itself.
            viewModel.GoToPreviousPageCommand.Execute(null);
        }
    }

    private void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StaffManagementViewModel viewModel)
        {
            viewModel.GoToNextPageCommand.Execute(null);
        }
    }

    private void PageButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must be a boxed int. A string such as "3" fails the pattern and the click does
        // nothing.
        if (sender is Button button && button.Tag is int pageNumber && DataContext is StaffManagementViewModel viewModel)
        {
            // Page numbers of zero or below are not passed to the command.
            if (pageNumber > 0)
            {
                viewModel.GoToPageCommand.Execute(pageNumber);
            }
        }
    }
}
