/*
 * Staff editing dialog that binds to a StaffDialogViewModel and bridges the controls that cannot
 * be bound directly. Each password box change is pushed into the view model. The role combo box is
 * synced both ways through the UserRole stored in each item's Tag. When the combo box loads, the
 * item matching SelectedRole is selected, and each selection change writes its role back to the
 * view model. Initialization errors are shown in a message box and then rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;

namespace CBT.Admin.Views
{
    public partial class StaffDialog : Window
    {
        public StaffDialog(StaffDialogViewModel viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));
                
            try
            {
                InitializeComponent();
                DataContext = viewModel;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error initializing dialog: {ex.Message}\n\nInner: {ex.InnerException?.Message}", 
                    "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing means the caller never receives a half-built dialog. The message box
                // only surfaces both exception messages to the user.
                throw;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is StaffDialogViewModel viewModel)
            {
                if (sender is PasswordBox passwordBox)
                {
                    // PasswordBox.Password is not a dependency property, so it cannot be bound and
                    // is copied here on every change.
                    viewModel.Password = passwordBox.Password;
                }
            }
        }

        private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is StaffDialogViewModel viewModel)
            {
                if (sender is PasswordBox confirmBox)
                {
                    viewModel.ConfirmPassword = confirmBox.Password;
                }
            }
        }

        private void RoleComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (DataContext is StaffDialogViewModel viewModel)
                {
                    // Set initial selection based on SelectedRole
                    foreach (ComboBoxItem item in comboBox.Items)
                    {
                        // Items without a UserRole Tag are skipped. If none match, the combo box
                        // keeps whatever selection it already had.
                        if (item.Tag is UserRole role && role == viewModel.SelectedRole)
                        {
                            // Setting SelectedItem raises SelectionChanged, which writes the same
                            // role back to the view model.
                            comboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
        }

        private void RoleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    if (selectedItem.Tag is UserRole selectedRole)
                    {
                        if (DataContext is StaffDialogViewModel viewModel)
                        {
                            viewModel.SelectedRole = selectedRole;
                        }
                    }
                }
            }
        }
    }
}
