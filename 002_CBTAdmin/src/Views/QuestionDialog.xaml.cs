/*
 * Edits a question through its view model. The user can attach an image, which is copied under a
 * new name into the shared question image folder, and the copy's full path is stored on the
 * question.
 */
using System.IO;
using System.Windows;
using CBT.Admin.ViewModels;
using Microsoft.Win32;

namespace CBT.Admin.Views;

public partial class QuestionDialog : Window
{
    public QuestionDialog(QuestionDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Copies the chosen image into the question images folder (served to the clients) and sets it on the question.
    /// </summary>
    private void ChooseImageButton_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "Select Question Image",
            Filter = "Image files (*.jpg;*.jpeg;*.png;*.gif)|*.jpg;*.jpeg;*.png;*.gif"
        };

        // Nothing happens if the picker is cancelled or the DataContext is not a question view
        // model.
        if (openFileDialog.ShowDialog() != true || DataContext is not QuestionDialogViewModel viewModel)
            return;

        try
        {
            Directory.CreateDirectory(QuestionsManagementViewModel.QuestionImagesRoot);
            // The name is a new GUID in N format, which is 32 hex digits with no hyphens, followed
            // by the source extension. Picking the same file twice therefore gives two separate
            // copies.
            var destinationPath = Path.Combine(QuestionsManagementViewModel.QuestionImagesRoot,
                $"{Guid.NewGuid():N}{Path.GetExtension(openFileDialog.FileName)}");
            File.Copy(openFileDialog.FileName, destinationPath, true);
            viewModel.ImageUrl = destinationPath;
        }
        catch (Exception ex)
        {
            // If creating the folder or copying the file fails, ImageUrl keeps its previous value.
            MessageBox.Show($"Error loading image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
