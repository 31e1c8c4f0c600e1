/*
 * Modal confirmation for deleting a database: the delete button is enabled only while the trimmed
 * input text matches the given name, ignoring case. The caller reads the outcome from IsConfirmed,
 * ConfirmedDatabaseName and DialogResult after the window closes. Pressing Enter in the input box
 * runs the same delete handler as the button, which checks the match again before confirming.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for DatabaseDeleteConfirmationDialog.xaml
/// </summary>
public partial class DatabaseDeleteConfirmationDialog : Window
{
    public bool IsConfirmed { get; private set; }
    public string ConfirmedDatabaseName { get; private set; } = string.Empty;
    private readonly string _databaseName;

    public DatabaseDeleteConfirmationDialog(string databaseName)
    {
        InitializeComponent();
        _databaseName = databaseName;
        DatabaseNameText.Text = databaseName;
        
        // Focus on input when dialog opens
        Loaded += (s, e) => DatabaseNameInput.Focus();
        
        // Confirm on Enter key when the delete button is enabled
        DatabaseNameInput.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter && DeleteButton.IsEnabled)
            {
                DeleteButton_Click(DeleteButton, new RoutedEventArgs());
            }
        };
        
        // Enable delete button when text matches database name
        DatabaseNameInput.TextChanged += (s, e) =>
        {
            // For example, with the name "ExamDb", typing " examdb " enables the button, while
            // "ExamDb2" does not.
            DeleteButton.IsEnabled = DatabaseNameInput.Text.Trim().Equals(_databaseName, StringComparison.OrdinalIgnoreCase);
        };
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseNameInput.Text.Trim().Equals(_databaseName, StringComparison.OrdinalIgnoreCase))
        {
            IsConfirmed = true;
            // Holds the trimmed text as typed, so its casing may differ from the name the dialog
            // was given.
            ConfirmedDatabaseName = DatabaseNameInput.Text.Trim();
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        DialogResult = false;
        Close();
    }
}
