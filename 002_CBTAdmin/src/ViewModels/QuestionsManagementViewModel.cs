/*
 * Manages the question list of one exam for an admin WPF screen: it loads the exam's questions and
 * their options into an observable collection and exposes commands to add, edit, delete, reorder,
 * import and attach images. A change saved directly here is followed by a full reload, and the
 * add, edit and import dialogs get a callback that starts one, so the collection is rebuilt from
 * stored rows instead of patched in place. Order lives in each question's OrderIndex. The delete,
 * move and image commands find neighbours or targets in the loaded collection by that index, so
 * they rely on the last load being current. Errors go to the optional toast service and, for most
 * commands, a message box too.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SystemPath = System.IO.Path;

namespace CBT.Admin.ViewModels;

public partial class QuestionsManagementViewModel : ObservableObject
{
    /// <summary>
    /// Shared with every dialog this view model opens, so their saves and this view's saves go
    /// through the same unit of work.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// The exam whose questions are shown; its Id filters the query and names the image subfolder.
    /// </summary>
    private readonly Exam _exam;
    /// <summary>
    /// Optional: every use is null-conditional, so without it only the message boxes report
    /// results.
    /// </summary>
    private readonly IToastService? _toastService;
    /// <summary>
    /// Compared case-insensitively, so "scan.JPG" and "scan.jpg" both pass IsSupportedImage.
    /// </summary>
    private static readonly HashSet<string> _supportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".gif"
    };

    /// <summary>Folder the server's images endpoint serves question images from.</summary>
    public static string QuestionImagesRoot => SystemPath.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelteDorCBT",
                "QuestionImages");

    /// <summary>
    /// Cleared and refilled by LoadQuestionsAsync rather than replaced, so bindings keep the same
    /// collection instance.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Question> _questions = new();

    [ObservableProperty]
    private Question? _selectedQuestion;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _examTitle;

    /// <summary>
    /// Loading starts here without being awaited; LoadQuestionsAsync catches its own exceptions, so
    /// a failed first load shows an error instead of faulting the constructor.
    /// </summary>
    public QuestionsManagementViewModel(IUnitOfWork unitOfWork, Exam exam, IToastService? toastService = null)
    {
        _unitOfWork = unitOfWork;
        _exam = exam;
        _toastService = toastService;
        ExamTitle = exam.Title;
        _ = LoadQuestionsAsync();
    }

    /// <summary>
    /// Questions are added in OrderIndex order, and each question's Options list is rebuilt from a
    /// separate query, so calling this repeatedly on the same question objects does not grow their
    /// option lists.
    /// </summary>
    [RelayCommand]
    public async Task LoadQuestionsAsync()
    {
        try
        {
            IsLoading = true;
            // With no unit of work the collection is left as it was and only the loading flag
            // toggles.
            if (_unitOfWork != null)
            {
                // Load questions with options
                var questions = await _unitOfWork.Questions.FindAsync(q => q.ExamId == _exam.Id);
                Questions.Clear();
                foreach (var question in questions.OrderBy(q => q.OrderIndex))
                {
                    // Load options for this question - ensure no duplicates
                    if (question.Options == null)
                    {
                        question.Options = new List<QuestionOption>();
                    }
                    else
                    {
                        // Clear existing options to prevent duplicates
                        question.Options.Clear();
                    }
                    
                    // GroupBy on Id keeps only the first row per option Id, so a repeated option
                    // row in the result appears once; survivors are then sorted by their own
                    // OrderIndex.
                    var distinctOptions = (await _unitOfWork.QuestionOptions.FindAsync(o => o.QuestionId == question.Id))
                        .GroupBy(o => o.Id)
                        .Select(g => g.First())
                        .OrderBy(o => o.OrderIndex)
                        .ToList();
                    
                    foreach (var option in distinctOptions)
                    {
                        question.Options.Add(option);
                    }
                    
                    Questions.Add(question);
                }
            }
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error loading questions: {ex.Message}", 5);
            System.Windows.MessageBox.Show($"Error loading questions: {ex.Message}", "Error", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag never stays set.
            IsLoading = false;
        }
    }


    /// <summary>
    /// No question is passed to the dialog view model, which is how it is asked for a new question;
    /// its save callback reloads this list.
    /// </summary>
    [RelayCommand]
    private async Task AddQuestionAsync()
    {
        try
        {
            var dialogViewModel = new QuestionDialogViewModel(_unitOfWork, _exam, null, saved => _ = LoadQuestionsAsync(), _toastService);
            var dialog = new CBT.Admin.Views.QuestionDialog(dialogViewModel);
            // Set owner using same pattern as other dialogs
            var owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w != dialog) ?? System.Windows.Application.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            // ShowDialog blocks until the dialog closes; any reload triggered by a save inside it
            // has already been started by then.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening question dialog: {ex.Message}", 5);
            System.Windows.MessageBox.Show($"Error opening question dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        // The work above is synchronous; awaiting a completed task only keeps the Task-returning
        // signature the command uses.
        await Task.CompletedTask;
    }

    /// <summary>
    /// A null argument (no row bound) does nothing. Otherwise the existing question object goes to
    /// the dialog, and its save callback reloads the list.
    /// </summary>
    [RelayCommand]
    private async Task EditQuestionAsync(Question? question)
    {
        if (question == null) return;
        
        try
        {
            var dialogViewModel = new QuestionDialogViewModel(_unitOfWork, _exam, question, updatedQuestion => _ = LoadQuestionsAsync(), _toastService);
            var dialog = new QuestionDialog(dialogViewModel);
            // Set owner using same pattern as other dialogs
            var owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w != dialog) ?? System.Windows.Application.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening question dialog: {ex.Message}", 5);
            System.Windows.MessageBox.Show($"Error opening question dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task DeleteQuestionAsync(Question? question)
    {
        // Nothing is deleted unless the user confirms with Yes.
        if (question == null) return;
        
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete this question?\n\nQuestion: {question.QuestionText}\n\nThis action cannot be undone.",
            "Confirm Delete", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        
        if (result == System.Windows.MessageBoxResult.Yes && _unitOfWork != null)
        {
            try
            {
                // Removal and the index shifts are saved together by one SaveChangesAsync.
                // Example: deleting OrderIndex 2 from questions 0..4 turns 3 into 2 and 4 into 3.
                _unitOfWork.Questions.Remove(question);
                // The questions after it move up one place, so the order stays gapless
                foreach (var following in Questions.Where(q => q.OrderIndex > question.OrderIndex))
                {
                    following.OrderIndex--;
                    _unitOfWork.Questions.Update(following);
                }
                await _unitOfWork.SaveChangesAsync();
                // Reloads from the database so the collection drops the removed question and shows
                // the shifted order.
                await LoadQuestionsAsync();
                _toastService?.ShowSuccess("Question deleted successfully!", 3);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error deleting question: {ex.Message}", 5);
                System.Windows.MessageBox.Show($"Error deleting question: {ex.Message}", "Error", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Swaps OrderIndex with the question one place above; when none exists, as for the first
    /// question, nothing is saved and no toast appears.
    /// </summary>
    [RelayCommand]
    private async Task MoveQuestionUpAsync(Question? question)
    {
        if (question == null || _unitOfWork == null) return;
        
        try
        {
            var currentIndex = question.OrderIndex;
            var previousQuestion = Questions.FirstOrDefault(q => q.OrderIndex == currentIndex - 1);
            
            if (previousQuestion != null)
            {
                // Example: a question at 4 with a neighbour at 3 ends at 3, the neighbour at 4;
                // both rows are updated before one save.
                question.OrderIndex = currentIndex - 1;
                previousQuestion.OrderIndex = currentIndex;
                _unitOfWork.Questions.Update(question);
                _unitOfWork.Questions.Update(previousQuestion);
                await _unitOfWork.SaveChangesAsync();
                await LoadQuestionsAsync();
                _toastService?.ShowSuccess("Question moved up successfully!", 3);
            }
        }
        catch (Exception ex)
        {
            // Failures here are only toasted, so without a toast service a failed move is silent.
            _toastService?.ShowError($"Error moving question: {ex.Message}", 5);
        }
    }

    /// <summary>
    /// Mirror of MoveQuestionUpAsync, swapping with the question at OrderIndex + 1; the last
    /// question has no such neighbour and is left alone.
    /// </summary>
    [RelayCommand]
    private async Task MoveQuestionDownAsync(Question? question)
    {
        if (question == null || _unitOfWork == null) return;
        
        try
        {
            var currentIndex = question.OrderIndex;
            var nextQuestion = Questions.FirstOrDefault(q => q.OrderIndex == currentIndex + 1);
            
            if (nextQuestion != null)
            {
                question.OrderIndex = currentIndex + 1;
                nextQuestion.OrderIndex = currentIndex;
                _unitOfWork.Questions.Update(question);
                _unitOfWork.Questions.Update(nextQuestion);
                await _unitOfWork.SaveChangesAsync();
                await LoadQuestionsAsync();
                _toastService?.ShowSuccess("Question moved down successfully!", 3);
            }
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error moving question: {ex.Message}", 5);
        }
    }

    [RelayCommand]
    private async Task ImportQuestionsAsync()
    {
        try
        {
            // The import dialog receives the same unit of work and exam, plus a callback that
            // reloads this list after it imports.
            var importViewModel = new ImportQuestionsViewModel(_unitOfWork, _exam, _toastService, () => _ = LoadQuestionsAsync());
            var importDialog = new ImportQuestionsDialog(importViewModel);
            // Set owner using same pattern as other dialogs
            var owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w != importDialog) ?? System.Windows.Application.Current?.MainWindow;
            if (owner != null && owner != importDialog)
            {
                importDialog.Owner = owner;
            }
            importDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening import dialog: {ex.Message}", 5);
            System.Windows.MessageBox.Show($"Error opening import dialog: {ex.Message}", "Error", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Copies images named by question number into a per-exam folder and stores each copied path in
    /// the matching question's ImageUrl. Files come from a folder tree or from a ZIP extracted to a
    /// temporary folder that is removed afterwards.
    /// </summary>
    [RelayCommand]
    private async Task UploadQuestionImagesAsync()
    {
        if (_unitOfWork == null)
        {
            System.Windows.MessageBox.Show("Database connection not available.", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        string? tempExtractionPath = null;

        try
        {
            // Yes picks a folder, No picks a ZIP archive, Cancel leaves without changes.
            var sourceChoice = System.Windows.MessageBox.Show(
                "Click Yes to select a folder containing question images.\nClick No to select a ZIP file.",
                "Upload Question Images",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);

            if (sourceChoice == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

            List<string> filesToProcess;

            if (sourceChoice == System.Windows.MessageBoxResult.Yes)
            {
                var folderPath = PromptForImageFolder();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return;
                }

                // Subfolders are searched too, and only files whose extension is in the supported
                // set are kept.
                filesToProcess = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories)
                    .Where(IsSupportedImage)
                    .ToList();
            }
            else
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "Select ZIP file containing question images",
                    Filter = "ZIP archives (*.zip)|*.zip",
                    CheckFileExists = true,
                    Multiselect = false
                };

                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }

                // A fresh GUID-named folder under the temp path keeps separate uploads from
                // extracting into the same place.
                tempExtractionPath = SystemPath.Combine(
                    SystemPath.GetTempPath(),
                    "CBTQuestionImages",
                    Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(tempExtractionPath);
                ZipFile.ExtractToDirectory(openFileDialog.FileName, tempExtractionPath, overwriteFiles: true);

                filesToProcess = Directory.EnumerateFiles(tempExtractionPath, "*.*", SearchOption.AllDirectories)
                    .Where(IsSupportedImage)
                    .ToList();
            }

            if (filesToProcess.Count == 0)
            {
                System.Windows.MessageBox.Show("No supported image files were found.", "No Images",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Example: for exam Id 7 files go to QuestionImages\Exam_7 under the common
            // application data folder.
            var imagesRoot = SystemPath.Combine(
                QuestionImagesRoot,
                $"Exam_{_exam.Id}");

            Directory.CreateDirectory(imagesRoot);

            // Keys are OrderIndex values, so a file named "5" matches the question with OrderIndex
            // 5. ToDictionary throws if two loaded questions share an OrderIndex, and the catch
            // below then reports the error.
            var questionLookup = Questions.ToDictionary(q => q.OrderIndex);
            var matched = 0;
            var skipped = 0;

            foreach (var file in filesToProcess)
            {
                var fileNameWithoutExtension = SystemPath.GetFileNameWithoutExtension(file);

                // Names that are not whole numbers, such as "q5" or "cover", are counted as
                // skipped.
                if (!int.TryParse(fileNameWithoutExtension, out var questionNumber))
                {
                    skipped++;
                    continue;
                }

                if (!questionLookup.TryGetValue(questionNumber, out var question))
                {
                    skipped++;
                    continue;
                }

                var extension = SystemPath.GetExtension(file);

                // The copy keeps the source extension and overwrites an existing file of that
                // name; if both 3.png and 3.jpg are found, both are copied and ImageUrl ends up
                // holding whichever was processed last.
                var destinationPath = SystemPath.Combine(imagesRoot, $"{questionNumber}{extension}");
                File.Copy(file, destinationPath, true);

                // ImageUrl holds the absolute local path of the copy, not the path of the uploaded
                // file.
                question.ImageUrl = destinationPath;
                question.ModifiedAt = DateTime.UtcNow;
                _unitOfWork.Questions.Update(question);

                matched++;
            }

            // All ImageUrl changes are saved in one call after the loop, so an exception during
            // copying leaves them unsaved, though files copied so far remain.
            await _unitOfWork.SaveChangesAsync();
            await LoadQuestionsAsync();

            // The skipped count is reported only when at least one file matched; otherwise a
            // single no-match message is shown.
            if (matched > 0)
            {
                var message = $"Uploaded images for {matched} question(s).";
                if (skipped > 0)
                {
                    message += $"\nSkipped {skipped} file(s) without matching question numbers.";
                }

                _toastService?.ShowSuccess(message, 3);
                System.Windows.MessageBox.Show(message, "Upload Complete",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                var message = "No matching question numbers were found for the selected images.";
                System.Windows.MessageBox.Show(message, "No Matches",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            var errorMessage = $"Error uploading question images: {ex.Message}";
            _toastService?.ShowError(errorMessage, 5);
            System.Windows.MessageBox.Show(errorMessage, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success, cancellation and failure; only the ZIP branch sets this path, so
            // a chosen folder of the user's is never deleted.
            if (!string.IsNullOrEmpty(tempExtractionPath) && Directory.Exists(tempExtractionPath))
            {
                try
                {
                    Directory.Delete(tempExtractionPath, recursive: true);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

    }

    private static bool IsSupportedImage(string filePath)
    {
        var extension = SystemPath.GetExtension(filePath);
        // A path without an extension yields an empty string and is rejected before the set
        // lookup.
        return !string.IsNullOrEmpty(extension) && _supportedImageExtensions.Contains(extension);
    }

    /// <summary>
    /// Uses a file dialog as a folder picker: the placeholder file name lets the user accept while
    /// inside a folder, and the directory part of the returned path is the folder chosen. Returns
    /// null when the dialog is cancelled.
    /// </summary>
    private static string? PromptForImageFolder()
    {
        var folderDialog = new OpenFileDialog
        {
            Title = "Select the folder that contains question images",
            Filter = "Folders|*.*",
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            FileName = "Select Folder"
        };

        if (folderDialog.ShowDialog() != true)
        {
            return null;
        }

        return SystemPath.GetDirectoryName(folderDialog.FileName);
    }
}
