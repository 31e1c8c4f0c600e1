/*
 * Backs a dialog that adds or edits one exam question and its answer options. The constructor
 * either copies an existing question's fields and starts loading its stored options, or seeds
 * default options for a new question. Generated observable properties re-run validation when the
 * text changes and rebuild the default options when a new question's type changes. SaveAsync
 * validates the input and writes the question through the unit of work. SyncOptionsAsync then
 * matches the Options collection to the stored option rows by Id. After that, the callback
 * receives the saved question and the dialog window bound to this instance is closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT.Admin.ViewModels;

public partial class QuestionDialogViewModel : ObservableObject
{
    /// <summary>
    /// The constructor assigns this with a null-forgiving operator. LoadOptionsAsync,
    /// RemoveImageAsync and SaveAsync each check it for null before use.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly Exam _exam;
    /// <summary>
    /// Null puts the dialog in create mode. Non-null means edit mode, which also stops
    /// OnQuestionTypeChanged from rebuilding the options.
    /// </summary>
    private readonly Question? _existingQuestion;
    /// <summary>
    /// Called with the saved question only after a successful save, just before the dialog window
    /// closes.
    /// </summary>
    private readonly Action<Question?>? _onSaveCallback;
    private readonly IToastService? _toastService;

    /// <summary>
    /// Computed on demand, so it raises change notification only through the explicit
    /// OnPropertyChanged calls in OnImageUrlChanged and RemoveImageAsync.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);

    public QuestionDialogViewModel(
        IUnitOfWork? unitOfWork,
        Exam exam,
        Question? existingQuestion = null,
        Action<Question?>? onSaveCallback = null,
        IToastService? toastService = null)
    {
        _unitOfWork = unitOfWork!;
        _exam = exam;
        _existingQuestion = existingQuestion;
        _onSaveCallback = onSaveCallback;
        _toastService = toastService;

        // _existingQuestion is set before these assignments. So setting QuestionType here fires
        // OnQuestionTypeChanged, which then does nothing and leaves Options for LoadOptionsAsync
        // to fill.
        if (existingQuestion != null)
        {
            Title = "Edit Question";
            QuestionText = existingQuestion.QuestionText;
            QuestionType = existingQuestion.Type;
            Marks = existingQuestion.Marks;
            OrderIndex = existingQuestion.OrderIndex;
            ImageUrl = existingQuestion.ImageUrl;
            // Not awaited, so the constructor returns before the options arrive. Options fills in
            // later, and a load failure shows only as a toast.
            LoadOptionsAsync();
        }
        else
        {
            OrderIndex = 1;
            // In create mode QuestionType still holds its initializer value, MultipleChoice. So
            // this branch seeds four empty options numbered 1 to 4, with the first one marked
            // correct.
            if (QuestionType == QuestionType.MultipleChoice)
            {
                for (int i = 0; i < 4; i++)
                {
                    var option = new QuestionOptionViewModel
                    {
                        OptionText = string.Empty,
                        IsCorrect = i == 0,
                        OrderIndex = i + 1
                    };
                    option.SetParentViewModel(this);
                    Options.Add(option);
                }
            }
            else if (QuestionType == QuestionType.TrueFalse)
            {
                var trueOption = new QuestionOptionViewModel
                {
                    OptionText = "True",
                    IsCorrect = true,
                    OrderIndex = 1
                };
                trueOption.SetParentViewModel(this);
                Options.Add(trueOption);

                var falseOption = new QuestionOptionViewModel
                {
                    OptionText = "False",
                    IsCorrect = false,
                    OrderIndex = 2
                };
                falseOption.SetParentViewModel(this);
                Options.Add(falseOption);
            }
        }
    }

    private async Task LoadOptionsAsync()
    {
        if (_existingQuestion == null || _unitOfWork == null) return;

        try
        {
            // Clearing first means a repeated load replaces the collection instead of appending
            // duplicate rows to it.
            Options.Clear();
            
            var options = await _unitOfWork.QuestionOptions.FindAsync(o => o.QuestionId == _existingQuestion.Id);
            // GroupBy on Id keeps the first row for each Id, then sorts by OrderIndex. Example:
            // rows with Ids 5, 5, 7 and OrderIndex 2, 2, 1 give option 7 and then option 5.
            foreach (var option in options.GroupBy(o => o.Id).Select(g => g.First()).OrderBy(o => o.OrderIndex))
            {
                var optionVm = new QuestionOptionViewModel
                {
                    Id = option.Id,
                    OptionText = option.OptionText,
                    IsCorrect = option.IsCorrect,
                    OrderIndex = option.OrderIndex,
                    ImageUrl = option.ImageUrl
                };
                optionVm.SetParentViewModel(this);
                Options.Add(optionVm);
            }
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error loading options: {ex.Message}", 5);
        }
    }

    /// <summary>
    /// Runs on every QuestionText change and again from ValidateAll. It always sets the message and
    /// the flag together.
    /// </summary>
    private void ValidateQuestionText()
    {
        if (string.IsNullOrWhiteSpace(QuestionText))
        {
            QuestionTextError = "Question text is required";
            HasQuestionTextError = true;
        }
        else
        {
            QuestionTextError = string.Empty;
            HasQuestionTextError = false;
        }
    }

    /// <summary>
    /// Option rules apply only to MultipleChoice and TrueFalse and stop at the first failure.
    /// Example: three options with none marked correct report the "correct" error even if some
    /// texts are also empty.
    /// </summary>
    private bool ValidateAll()
    {
        ValidateQuestionText();
        
        if (QuestionType == QuestionType.MultipleChoice || QuestionType == QuestionType.TrueFalse)
        {
            if (Options.Count < 2)
            {
                OptionsError = "At least 2 options are required";
                HasOptionsError = true;
                return false;
            }

            if (!Options.Any(o => o.IsCorrect))
            {
                OptionsError = "At least one option must be marked as correct";
                HasOptionsError = true;
                return false;
            }

            if (Options.Any(o => string.IsNullOrWhiteSpace(o.OptionText)))
            {
                OptionsError = "All options must have text";
                HasOptionsError = true;
                return false;
            }
        }

        // At this point HasOptionsError is always false, so the return value depends only on the
        // question text check.
        OptionsError = string.Empty;
        HasOptionsError = false;
        return !HasQuestionTextError && !HasOptionsError;
    }

    [ObservableProperty]
    private string _title = "Add Question";

    [ObservableProperty]
    private string _questionText = string.Empty;

    [ObservableProperty]
    private QuestionType _questionType = QuestionType.MultipleChoice;

    [ObservableProperty]
    private int _marks = 1;

    [ObservableProperty]
    private int _orderIndex = 1;

    [ObservableProperty]
    private string? _imageUrl;

    [ObservableProperty]
    private ObservableCollection<QuestionOptionViewModel> _options = new();

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _questionTextError = string.Empty;

    [ObservableProperty]
    private bool _hasQuestionTextError;

    [ObservableProperty]
    private string _optionsError = string.Empty;

    [ObservableProperty]
    private bool _hasOptionsError;

    partial void OnQuestionTextChanged(string value)
    {
        ValidateQuestionText();
    }

    /// <summary>
    /// Create mode only. Any typed options are discarded and replaced with the defaults. A type
    /// other than these two leaves Options empty.
    /// </summary>
    partial void OnQuestionTypeChanged(QuestionType value)
    {
        if (_existingQuestion == null)
        {
            Options.Clear();
            if (value == QuestionType.MultipleChoice)
            {
                for (int i = 0; i < 4; i++)
                {
                    var option = new QuestionOptionViewModel
                    {
                        OptionText = string.Empty,
                        IsCorrect = i == 0,
                        OrderIndex = i + 1
                    };
                    option.SetParentViewModel(this);
                    Options.Add(option);
                }
            }
            else if (value == QuestionType.TrueFalse)
            {
                var trueOption = new QuestionOptionViewModel
                {
                    OptionText = "True",
                    IsCorrect = true,
                    OrderIndex = 1
                };
                trueOption.SetParentViewModel(this);
                Options.Add(trueOption);

                var falseOption = new QuestionOptionViewModel
                {
                    OptionText = "False",
                    IsCorrect = false,
                    OrderIndex = 2
                };
                falseOption.SetParentViewModel(this);
                Options.Add(falseOption);
            }
        }
    }

    partial void OnImageUrlChanged(string? value)
    {
        OnPropertyChanged(nameof(HasImage));
    }

    [RelayCommand]
    private void AddOption()
    {
        // The new index is one past the highest existing one, so indices 1, 2, 4 give 5 and an
        // empty list gives 1.
        var newOrderIndex = Options.Any() ? Options.Max(o => o.OrderIndex) + 1 : 1;
        var option = new QuestionOptionViewModel
        {
            OptionText = string.Empty,
            IsCorrect = false,
            OrderIndex = newOrderIndex
        };
        option.SetParentViewModel(this);
        Options.Add(option);
    }

    [RelayCommand]
    private void RemoveOption(QuestionOptionViewModel option)
    {
        // At least two options are always kept. After a removal the remaining options are
        // renumbered from 1 in their current order, so 1, 2, 3, 4 with 2 removed become 1, 2, 3.
        if (option != null && Options.Count > 2)
        {
            Options.Remove(option);
            var index = 1;
            foreach (var opt in Options.OrderBy(o => o.OrderIndex))
            {
                opt.OrderIndex = index++;
            }
        }
        else if (Options.Count <= 2)
        {
            _toastService?.ShowError("At least 2 options are required", 5);
        }
    }

    [RelayCommand]
    private async Task RemoveImageAsync()
    {
        if (string.IsNullOrWhiteSpace(ImageUrl))
            return;

        var result = MessageBox.Show(
            "Are you sure you want to remove this image?\n\nThe image file will be deleted from disk and cannot be recovered.",
            "Confirm Remove Image",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // Delete the image file from disk
            if (System.IO.File.Exists(ImageUrl))
            {
                try
                {
                    System.IO.File.Delete(ImageUrl);
                }
                catch (Exception deleteEx)
                {
                    _toastService?.ShowError($"Error deleting image file: {deleteEx.Message}", 5);
                    MessageBox.Show($"Error deleting image file: {deleteEx.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here leaves ImageUrl and the stored question unchanged when the
                    // file cannot be deleted.
                    return;
                }
            }

            // Clear the ImageUrl from the question
            if (_existingQuestion != null && _unitOfWork != null)
            {
                // The question is fetched as a tracked entity so that SaveChangesAsync persists
                // the cleared field.
                var question = await _unitOfWork.Questions.FindTrackedAsync(q => q.Id == _existingQuestion.Id);
                if (question != null)
                {
                    question.ImageUrl = null;
                    question.ModifiedAt = DateTime.UtcNow;
                    await _unitOfWork.SaveChangesAsync();
                }
                // Also clears the in-memory question that was passed in, so the caller's object
                // matches the database.
                _existingQuestion.ImageUrl = null;
            }

            ImageUrl = null;
            OnPropertyChanged(nameof(HasImage));

            _toastService?.ShowSuccess("Image removed successfully!", 3);
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error removing image: {ex.Message}", 5);
            MessageBox.Show($"Error removing image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation runs before any database access, so invalid input never opens a save.
        if (!ValidateAll())
        {
            _toastService?.ShowError("Please fix validation errors before saving.", 5);
            return;
        }

        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection not available.", 5);
            return;
        }

        try
        {
            // Set before the database calls and reset in finally, so it clears on success and on
            // error alike.
            IsSaving = true;

            Question question;
            if (_existingQuestion != null)
            {
                // Tracked, so these field edits and the option changes made by SyncOptionsAsync
                // are written by the single SaveChangesAsync below.
                var existing = await _unitOfWork.Questions.FindTrackedAsync(q => q.Id == _existingQuestion.Id);
                // If the question was deleted meanwhile, this throws, and the catch below reports
                // the error.
                question = existing ?? throw new InvalidOperationException("Question was not found.");
                question.QuestionText = QuestionText;
                question.Type = QuestionType;
                question.Marks = Marks;
                // Edit mode keeps the OrderIndex property as it is. Create mode ignores that
                // property and appends the question after the exam's current questions.
                question.OrderIndex = OrderIndex;
                question.ImageUrl = string.IsNullOrWhiteSpace(ImageUrl) ? null : ImageUrl;
                question.ModifiedAt = DateTime.UtcNow;

                if (QuestionType == QuestionType.MultipleChoice || QuestionType == QuestionType.TrueFalse)
                {
                    await SyncOptionsAsync(question.Id);
                }

                await _unitOfWork.SaveChangesAsync();
            }
            else
            {
                var existingQuestions = await _unitOfWork.Questions.FindAsync(q => q.ExamId == _exam.Id);
                // Existing indices 1 and 3 give 4. The Math.Max call lifts a result below 1 to 1,
                // so a maximum of -5 gives 1. An exam with no questions starts at 1.
                var nextOrderIndex = existingQuestions.Any() ? Math.Max(1, existingQuestions.Max(q => q.OrderIndex) + 1) : 1;

                question = new Question
                {
                    ExamId = _exam.Id,
                    QuestionText = QuestionText,
                    Type = QuestionType,
                    Marks = Marks,
                    OrderIndex = nextOrderIndex,
                    ImageUrl = string.IsNullOrWhiteSpace(ImageUrl) ? null : ImageUrl,
                    CreatedAt = DateTime.UtcNow
                };

                await _unitOfWork.Questions.AddAsync(question);
                // The question is saved first so that question.Id holds its stored key before
                // SyncOptionsAsync copies it into the new option rows.
                await _unitOfWork.SaveChangesAsync();

                if (QuestionType == QuestionType.MultipleChoice || QuestionType == QuestionType.TrueFalse)
                {
                    await SyncOptionsAsync(question.Id);
                    await _unitOfWork.SaveChangesAsync();
                }
            }

            _toastService?.ShowSuccess(
                _existingQuestion != null ? "Question updated successfully!" : "Question created successfully!",
                3);
            // The callback runs before the window closes, while this instance is still the
            // dialog's DataContext.
            _onSaveCallback?.Invoke(question);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Finds the dialog by matching its DataContext to this view model, so only the
                // window bound to this instance closes.
                var window = Application.Current.Windows.OfType<Views.QuestionDialog>().FirstOrDefault(w => w.DataContext == this);
                window?.Close();
            });
        }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error saving question: {ex.Message}", 5);
                // The inner exception message is added here because database errors often carry
                // their detail there.
                MessageBox.Show($"Error saving question: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Loads the question's stored options and updates those whose Id matches an entry in Options.
    /// It adds a row for each entry without a match and marks the other stored rows for removal.
    /// OrderIndex is renumbered from 1 in collection order. Nothing is saved here, so the caller's
    /// SaveChangesAsync writes the result. Example: Options with Ids 5, 0, 9 against stored rows 5,
    /// 7, 9 give 5 the index 1, a new row 2 and 9 the index 3, and row 7 is removed.
    /// </summary>
    private async Task SyncOptionsAsync(int questionId)
    {
        // Load existing options directly from database by QuestionId only
        var existingOptions = await _unitOfWork.Context.QuestionOptions
            .Where(o => o.QuestionId == questionId)
            .ToListAsync();

        // Collects the Ids matched to an entry in Options. Any stored row not in this set is
        // deleted below.
        var keptIds = new HashSet<int>();
        int optionIndex = 1;

        foreach (var optionVm in Options)
        {
            QuestionOption? existingOption = null;

            // Try to find by ID first
            if (optionVm.Id > 0)
            {
                existingOption = existingOptions.FirstOrDefault(o => o.Id == optionVm.Id);
            }

            if (existingOption != null)
            {
                existingOption.OptionText = optionVm.OptionText;
                existingOption.IsCorrect = optionVm.IsCorrect;
                existingOption.OrderIndex = optionIndex++;
                existingOption.ImageUrl = optionVm.ImageUrl;
                keptIds.Add(existingOption.Id);
            }
            else
            {
                var newOption = new QuestionOption
                {
                    QuestionId = questionId,
                    OptionText = optionVm.OptionText,
                    IsCorrect = optionVm.IsCorrect,
                    OrderIndex = optionIndex++,
                    ImageUrl = optionVm.ImageUrl,
                    CreatedAt = DateTime.UtcNow
                };
                await _unitOfWork.QuestionOptions.AddAsync(newOption);
            }
        }

        // Remove unused options
        foreach (var existingOption in existingOptions.Where(o => !keptIds.Contains(o.Id)))
        {
            _unitOfWork.QuestionOptions.Remove(existingOption);
        }
    }
}
