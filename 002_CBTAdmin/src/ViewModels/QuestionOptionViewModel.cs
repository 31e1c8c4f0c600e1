/*
 * Holds one answer option as an observable item; when an option under a multiple-choice parent
 * becomes correct, every other correct option in the parent's list is cleared. SetParentViewModel
 * must be called first, or this clearing never happens.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels
{
    public class QuestionOptionViewModel : ObservableObject
    {
        /// <summary>
        /// Stays null until SetParentViewModel runs; while null, marking this option correct leaves
        /// sibling options untouched.
        /// </summary>
        private QuestionDialogViewModel _parentViewModel;

        public int Id { get; set; }

        private string _optionText = string.Empty;
        public string OptionText
        {
            get => _optionText;
            set => SetProperty(ref _optionText, value);
        }

        public bool IsCorrect
        {
            get => _isCorrect;
            set
            {
                // SetProperty returns true only on an actual change, so clearing runs only when
                // IsCorrect flips from false to true.
                if (SetProperty(ref _isCorrect, value) && value)
                {
                    if (_parentViewModel != null && _parentViewModel.QuestionType == Shared.Models.QuestionType.MultipleChoice)
                    {
                        foreach (var option in _parentViewModel.Options)
                        {
                            if (option != this && option.IsCorrect)
                            {
                                // We must set it directly to avoid triggering this logic again
                                option._isCorrect = false; 
                                // The field was written directly, so the change notification is
                                // raised by hand to keep bound views in step.
                                option.OnPropertyChanged(nameof(IsCorrect));
                            }
                        }
                    }
                }
            }
        }
        private bool _isCorrect;

        public int OrderIndex { get; set; }
        public string ImageUrl { get; set; }

        public void SetParentViewModel(QuestionDialogViewModel parent) => _parentViewModel = parent;
    }
}
