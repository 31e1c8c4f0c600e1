using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class TestDialog : Window
{
    public TestDialog(TestDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
    
    /// <summary>
    /// No DialogResult is set, so ShowDialog returns false.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    
    /// <summary>
    /// Handles the Loaded event to set initial checkbox state based on ViewModel
    /// </summary>
    private void ClassCheckBox_Loaded(object sender, RoutedEventArgs e)
    {
        // Checkboxes without a string Tag are ignored. Setting IsChecked to true here raises
        // Checked, which re-enters ClassCheckBox_Checked.
        if (sender is CheckBox checkBox && 
            checkBox.Tag is string className && 
            DataContext is TestDialogViewModel viewModel)
        {
            // Set initial checked state based on whether class is selected
            checkBox.IsChecked = viewModel.SelectedClasses.Contains(className);
        }
    }
    
    /// <summary>
    /// Handles the Checked event to update the SelectedClasses collection
    /// </summary>
    private void ClassCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && 
            checkBox.Tag is string className && 
            DataContext is TestDialogViewModel viewModel)
        {
            // Guards against duplicates, since the Loaded handler's own IsChecked set also reaches
            // this handler.
            if (!viewModel.SelectedClasses.Contains(className))
            {
                viewModel.SelectedClasses.Add(className);
            }
        }
    }
    
    /// <summary>
    /// Handles the Unchecked event to update the SelectedClasses collection
    /// </summary>
    private void ClassCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && 
            checkBox.Tag is string className && 
            DataContext is TestDialogViewModel viewModel)
        {
            viewModel.SelectedClasses.Remove(className);
        }
    }
}
