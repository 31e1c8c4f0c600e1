/*
 * Imports exams and their questions from an Excel workbook with an "Exam Details" sheet and a
 * "Questions" sheet, and writes a matching template workbook. ParseExcelFile reads one exam per
 * titled row and one question per row that has text, then gives every exam its own copy of the
 * whole question list, so 3 exam rows and 10 question rows yield 30 question records.
 * ImportExamsAsync checks the file, unit of work, user and subscription, runs each exam through
 * ValidateExam, the title duplicate checks and DeduplicateAndValidateQuestions, and then saves the
 * surviving exams one at a time. The observable counters and IsImporting are reset at the start of
 * each import and report its progress to the bound view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Shared.Models;
using CBT.Data.UnitOfWork;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OfficeOpenXml;
using Serilog;

namespace CBT.Admin.ViewModels
{
    /// <summary>
    /// ViewModel for importing Exams for Admin panel from Excel file
    /// </summary>
    public partial class ImportExamsViewModel : ObservableObject
    {
        /// <summary>
        /// Declared nullable although the constructor takes a non-null parameter; ImportExamsAsync
        /// still checks it for null and stops with an error toast before any parsing.
        /// </summary>
        private readonly IUnitOfWork? _unitOfWork;
        /// <summary>
        /// Optional: every toast call goes through ?., so without this service no toasts appear,
        /// while the message boxes still show.
        /// </summary>
        private readonly IToastService? _toastService;
        /// <summary>
        /// Callback run after the save loop so the caller can refresh its exam list; it runs
        /// whenever at least one exam passed validation and the limit check, even if every save
        /// then failed.
        /// </summary>
        private readonly Action? _onImportComplete;
        /// <summary>
        /// Supplies CurrentUser, whose Id becomes CreatedBy on each saved exam; with no service or
        /// no current user the import stops before reading the file.
        /// </summary>
        private readonly IUserContextService? _userContextService;
        /// <summary>
        /// When present, checks whether the count of valid exams fits the account limit; when null
        /// that limit check is skipped and the import proceeds.
        /// </summary>
        private readonly ISubscriptionAccountService? _subscriptionAccountService;

        [ObservableProperty]
        private string _selectedFileName = string.Empty;

        /// <summary>
        /// Setting this runs OnSelectedFilePathChanged, which derives HasSelectedFile and
        /// SelectedFileName from it.
        /// </summary>
        [ObservableProperty]
        private string _selectedFilePath = string.Empty;

        /// <summary>
        /// True only if the path was non-blank and the file existed when the path was set; it is
        /// not refreshed if the file is later removed, which is why ImportExamsAsync checks the
        /// file again.
        /// </summary>
        [ObservableProperty]
        private bool _hasSelectedFile;

        /// <summary>
        /// Set true for the parse-and-save phase of ImportExamsAsync and cleared in its finally
        /// block, including after early returns inside the try.
        /// </summary>
        [ObservableProperty]
        private bool _isImporting;

        /// <summary>
        /// Count of exam rows with a title found by ParseExcelFile, before any validation.
        /// </summary>
        [ObservableProperty]
        private int _totalExams;

        /// <summary>
        /// Sum of question copies across all parsed exams, not of distinct rows: 2 exams and 5
        /// question rows give 10.
        /// </summary>
        [ObservableProperty]
        private int _totalQuestions;

        /// <summary>
        /// Exams that passed validation, both title duplicate checks and question deduplication.
        /// </summary>
        [ObservableProperty]
        private int _validExams;

        /// <summary>
        /// Adds each accepted exam's question count after deduplication.
        /// </summary>
        [ObservableProperty]
        private int _validQuestions;

        /// <summary>
        /// Counts exams skipped because their title, compared case-insensitively, matches a stored
        /// exam or an exam accepted earlier in the same file.
        /// </summary>
        [ObservableProperty]
        private int _duplicateExams;

        /// <summary>
        /// Counts exams failing ValidateExam or DeduplicateAndValidateQuestions, plus exams whose
        /// save threw and was rolled back.
        /// </summary>
        [ObservableProperty]
        private int _errorExams;

        /// <summary>
        /// Incremented once an exam's final save has completed.
        /// </summary>
        [ObservableProperty]
        private int _importedExams;

        /// <summary>
        /// Incremented after each question is saved and its options are added, before the exam's
        /// final save completes.
        /// </summary>
        [ObservableProperty]
        private int _importedQuestions;

        /// <summary>
        /// Only the unit of work is required; the other services and the callback may be left out,
        /// and each use of them checks for null.
        /// </summary>
        public ImportExamsViewModel(IUnitOfWork unitOfWork, IToastService? toastService = null, Action? onImportComplete = null, IUserContextService? userContextService = null, ISubscriptionAccountService? subscriptionAccountService = null)
        {
            // After these assignments the EPPlus license context is set; it is a static setting
            // that applies to every ExcelPackage in the process, and it is in place before the
            // template or parse code creates one.
            _unitOfWork = unitOfWork;
            _toastService = toastService;
            _onImportComplete = onImportComplete;
            _userContextService = userContextService;
            _subscriptionAccountService = subscriptionAccountService;
            
            // Set EPPlus license context
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        /// <summary>
        /// Called by the toolkit's ObservableProperty support each time SelectedFilePath changes;
        /// it checks the file's existence once, at that moment, and clears the displayed name when
        /// the path is blank or the file is missing.
        /// </summary>
        partial void OnSelectedFilePathChanged(string value)
        {
            HasSelectedFile = !string.IsNullOrWhiteSpace(value) && File.Exists(value);
            SelectedFileName = HasSelectedFile ? Path.GetFileName(value) : string.Empty;
        }

        /// <summary>
        /// Exposed to the view as SelectFileCommand by the RelayCommand attribute; cancelling the
        /// dialog leaves the current selection unchanged.
        /// </summary>
        [RelayCommand]
        private void SelectFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                Title = "Select Excel File to Import Exams"
            };

            if (dialog.ShowDialog() == true)
            {
                // Assigning the path fires OnSelectedFilePathChanged, which already sets
                // HasSelectedFile and the file name; the next line sets the same name again.
                SelectedFilePath = dialog.FileName;
                SelectedFileName = Path.GetFileName(dialog.FileName);
                Log.Information("Selected Excel file for import: {FileName}", SelectedFileName);
            }
        }

        /// <summary>
        /// Writes a workbook whose sheet names and column positions match what ParseExcelFile
        /// reads, so any column added or moved here must be changed there too. Exposed as
        /// DownloadTemplateCommand; a cancelled save dialog writes nothing.
        /// </summary>
        [RelayCommand]
        private async Task DownloadTemplateAsync()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = "exam_import_template.xlsx",
                    Title = "Save Excel Template File"
                };

                if (dialog.ShowDialog() == true)
                {
                    // The package lives only inside this block and is disposed once the file is
                    // saved or an exception leaves the block.
                    using var package = new ExcelPackage();
                    
                    // Create Exam Details worksheet
                    var examSheet = package.Workbook.Worksheets.Add("Exam Details");
                    
                    // Headers
                    examSheet.Cells[1, 1].Value = "Title";
                    // Column order is what matters: ParseExcelFile reads exam fields by fixed
                    // column numbers 1 to 17, not by header text.
                    examSheet.Cells[1, 2].Value = "Description";
                    examSheet.Cells[1, 3].Value = "DurationMinutes";
                    examSheet.Cells[1, 4].Value = "PassingScore";
                    examSheet.Cells[1, 5].Value = "TotalMarks";
                    examSheet.Cells[1, 6].Value = "QuestionsToDisplay";
                    examSheet.Cells[1, 7].Value = "Instructions";
                    examSheet.Cells[1, 8].Value = "ExamMode";
                    examSheet.Cells[1, 9].Value = "IsActive";
                    examSheet.Cells[1, 10].Value = "ShowResults";
                    examSheet.Cells[1, 11].Value = "ShuffleQuestions";
                    examSheet.Cells[1, 12].Value = "ShuffleOptions";
                    examSheet.Cells[1, 13].Value = "AllowCandidateCorrections";
                    examSheet.Cells[1, 14].Value = "RequiresAccreditation";
                    examSheet.Cells[1, 15].Value = "ScheduleStartDate";
                    examSheet.Cells[1, 16].Value = "ScheduleEndDate";
                    examSheet.Cells[1, 17].Value = "AllowedClasses";

                    // Style headers
                    using (var headerRange = examSheet.Cells[1, 1, 1, 17])
                    {
                        // Styling covers exactly columns 1 to 17 of row 1, the header cells
                        // written above.
                        headerRange.Style.Font.Bold = true;
                        headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                    }

                    // Sample exam row
                    examSheet.Cells[2, 1].Value = "Sample Exam";
                    examSheet.Cells[2, 2].Value = "Sample Description";
                    // 60, 50 and 100 are also the values ParseExcelFile uses when the duration,
                    // passing score or total marks cell is blank or not an integer.
                    examSheet.Cells[2, 3].Value = 60;
                    examSheet.Cells[2, 4].Value = 50;
                    examSheet.Cells[2, 5].Value = 100;
                    // QuestionsToDisplay is the minimum number of unique questions the exam must
                    // still have after deduplication; 0 turns that check off.
                    examSheet.Cells[2, 6].Value = 50;
                    // Instructions are read back as one trimmed string with the semicolons
                    // included; nothing in the import splits them.
                    examSheet.Cells[2, 7].Value = "Instruction 1;Instruction 2;Instruction 3";
                    examSheet.Cells[2, 8].Value = "Both"; // ExamMode enum: Local, Online, Both
                    // Boolean cells are read by GetBoolValue, which also accepts text such as
                    // "true" or the digits 1 and 0.
                    examSheet.Cells[2, 9].Value = false;
                    examSheet.Cells[2, 10].Value = true;
                    examSheet.Cells[2, 11].Value = true;
                    examSheet.Cells[2, 12].Value = true;
                    examSheet.Cells[2, 13].Value = false;
                    examSheet.Cells[2, 14].Value = false;
                    // Blank schedule dates become null through GetDateTimeValue.
                    examSheet.Cells[2, 15].Value = "";
                    examSheet.Cells[2, 16].Value = "";
                    // AllowedClasses is stored as the whole trimmed cell text; the comma-separated
                    // list is not split during import.
                    examSheet.Cells[2, 17].Value = "Class A,Class B";

                    examSheet.Cells.AutoFitColumns();

                    // Create Questions worksheet
                    var questionSheet = package.Workbook.Worksheets.Add("Questions");
                    
                    // Headers
                    questionSheet.Cells[1, 1].Value = "Question Text";
                    // Question columns are also read by position: text, type, marks, four option
                    // cells in columns 4 to 7, and the answer letter in column 8.
                    questionSheet.Cells[1, 2].Value = "Question Type";
                    questionSheet.Cells[1, 3].Value = "Marks";
                    questionSheet.Cells[1, 4].Value = "Option 1";
                    questionSheet.Cells[1, 5].Value = "Option 2";
                    questionSheet.Cells[1, 6].Value = "Option 3";
                    questionSheet.Cells[1, 7].Value = "Option 4";
                    questionSheet.Cells[1, 8].Value = "Correct Answer";

                    // Style headers
                    using (var headerRange = questionSheet.Cells[1, 1, 1, 8])
                    {
                        headerRange.Style.Font.Bold = true;
                        headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                    }

                    // Sample question row
                    questionSheet.Cells[2, 1].Value = "What is 2 + 2?";
                    questionSheet.Cells[2, 2].Value = "MultipleChoice"; // QuestionType enum: MultipleChoice, TrueFalse, ShortAnswer
                    questionSheet.Cells[2, 3].Value = 5;
                    // Answer letters A to D name the option cells in columns 4 to 7, so B here
                    // points at the cell holding "4".
                    questionSheet.Cells[2, 4].Value = "3";
                    questionSheet.Cells[2, 5].Value = "4";
                    questionSheet.Cells[2, 6].Value = "5";
                    questionSheet.Cells[2, 7].Value = "6";
                    questionSheet.Cells[2, 8].Value = "B"; // Correct option letter

                    // Sample true/false question
                    questionSheet.Cells[3, 1].Value = "The Earth is flat.";
                    // For this row the letter B selects the second option cell, "False"; the two
                    // blank option cells are dropped on import, which leaves two options.
                    questionSheet.Cells[3, 2].Value = "TrueFalse";
                    questionSheet.Cells[3, 3].Value = 2;
                    questionSheet.Cells[3, 4].Value = "True";
                    questionSheet.Cells[3, 5].Value = "False";
                    questionSheet.Cells[3, 6].Value = "";
                    questionSheet.Cells[3, 7].Value = "";
                    questionSheet.Cells[3, 8].Value = "B"; // False is the answer

                    questionSheet.Cells.AutoFitColumns();

                    // EPPlus writes the whole workbook to the chosen path here; any failure while
                    // writing lands in the catch below.
                    await package.SaveAsAsync(new FileInfo(dialog.FileName));
                    
                    _toastService?.ShowSuccess("Template downloaded successfully!", 3);
                    Log.Information("Excel template downloaded: {FileName}", dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported three ways: a toast if the service is available, a blocking
                // message box, and the log.
                _toastService?.ShowError($"Error downloading template: {ex.Message}", 5);
                MessageBox.Show($"Error downloading template: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Error(ex, "Error downloading Excel template");
            }
        }

        /// <summary>
        /// Exposed as ImportExamsCommand. Checks run before the try block in this order: file, unit
        /// of work, current user, subscription status; a failed check returns without touching the
        /// counters or IsImporting. Inside the try the work goes through parsing, the per-exam
        /// checks and the limit check, and then one save pass per exam.
        /// </summary>
        [RelayCommand]
        private async Task ImportExamsAsync()
        {
            // The file is checked again because HasSelectedFile was computed when the path was set
            // and the file may have gone since.
            if (string.IsNullOrWhiteSpace(SelectedFilePath) || !File.Exists(SelectedFilePath))
            {
                _toastService?.ShowError("Please select a valid Excel file first.", 5);
                return;
            }

            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection is not available.", 5);
                return;
            }

            var currentUser = _userContextService?.CurrentUser;
            if (currentUser == null)
            {
                _toastService?.ShowError("User context not available. Please log in again.", 5);
                return;
            }

            // Check subscription status
            var subscriptionStatusService = (Application.Current as App)?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
            // The status service is looked up from the application's service provider; if it
            // cannot be resolved, the subscription check is skipped and the import continues.
            if (subscriptionStatusService != null)
            {
                var status = await subscriptionStatusService.GetSubscriptionStatusAsync();
                // Expiry is tested first, so an expired subscription shows the expiry message even
                // if CanCreateContent is also false. Example: DaysExpired 1 gives "1 day ago", 3
                // gives "3 days ago".
                if (status.IsExpired)
                {
                    var message = $"Your subscription has expired {status.DaysExpired} day{(status.DaysExpired == 1 ? "" : "s")} ago. Please renew your subscription to import exams.\n\nPlease renew your subscription on the Subscription Account page.";
                    _toastService?.ShowError("Subscription Expired", 5);
                    // The warning dialog is shown through the dispatcher so that it runs on the UI
                    // thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning("Subscription Expired", message);
                    });
                    return;
                }
                if (!status.CanCreateContent)
                {
                    var message = "Your subscription does not allow importing exams. Please renew your subscription.\n\nPlease renew your subscription on the Subscription Account page.";
                    _toastService?.ShowError("Subscription Required", 5);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning("Subscription Required", message);
                    });
                    return;
                }
            }

            try
            {
                // All counters are zeroed so that running the import twice on the same dialog does
                // not add to the previous run's numbers.
                IsImporting = true;
                TotalExams = 0;
                TotalQuestions = 0;
                ValidExams = 0;
                ValidQuestions = 0;
                DuplicateExams = 0;
                ErrorExams = 0;
                ImportedExams = 0;
                ImportedQuestions = 0;

                _toastService?.ShowInfo("Importing exams... Please wait.", 3);

                // Parse Excel file
                var examsData = ParseExcelFile(SelectedFilePath);
                // ParseExcelFile throws if the workbook cannot be read, which lands in the outer
                // catch; it returns an empty list when a sheet is missing or no exam row has a
                // title.
                TotalExams = examsData.Count;
                TotalQuestions = examsData.Sum(e => e.Questions.Count);

                // An empty result covers a missing sheet as well as a sheet without titled rows,
                // so the message lists both causes.
                if (examsData.Count == 0)
                {
                    _toastService?.ShowError("No valid exams found in the file. Please check the format.", 5);
                    MessageBox.Show(
                        "No valid exams found in the file.\n\nPlease ensure:\n- The file has 'Exam Details' and 'Questions' sheets\n- Exams follow the template format\n- At least one exam row exists",
                        "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Get existing exams for duplicate checking
                var allExams = await _unitOfWork.Exams.FindAsync(e => true);
                // The titles of all stored exams form the duplicate set; the set compares
                // case-insensitively, so "Math Test" in the file matches a stored "MATH TEST".
                var existingTitles = allExams.Select(e => e.Title.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Validate and filter exams
                var validExams = new List<ExamImportData>();
                // These two lists collect text for the final summary or the no-valid-exams
                // message; nothing is shown for each exam as it is checked.
                var duplicateMessages = new List<string>();
                var errorMessages = new List<string>();

                // Checks run in a fixed order and the first failure skips the exam: field and
                // question validation, title already in the set, title matching an already
                // accepted exam, then question deduplication. Validation sees the question copies
                // before duplicates are removed, so a bad duplicate row still fails the exam.
                foreach (var examData in examsData)
                {
                    var validationErrors = ValidateExam(examData);
                    if (validationErrors.Any())
                    {
                        ErrorExams++;
                        // Every validation error for the exam is kept, not only the first.
                        errorMessages.AddRange(validationErrors);
                        continue;
                    }

                    // Check for duplicates (case-insensitive title)
                    if (existingTitles.Contains(examData.Title.ToLowerInvariant()))
                    {
                        DuplicateExams++;
                        duplicateMessages.Add($"Exam '{examData.Title}' already exists in database.");
                        continue;
                    }

                    // Check if title is unique within import data
                    if (validExams.Any(e => e.Title.Equals(examData.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        DuplicateExams++;
                        duplicateMessages.Add($"Duplicate exam '{examData.Title}' in import file.");
                        continue;
                    }

                    // Deduplicate questions before validating count.
                    var dedupeResult = DeduplicateAndValidateQuestions(examData.Title, examData.Questions, examData.QuestionsToDisplay);
                    // Fails when the exam has no questions, when none remain after deduplication,
                    // or when fewer unique questions remain than QuestionsToDisplay.
                    if (!dedupeResult.IsValid)
                    {
                        ErrorExams++;
                        errorMessages.AddRange(dedupeResult.Errors);
                        // Duplicate-question notices are reported only for exams that fail here;
                        // for an exam that passes, the notices in dedupeResult are not added to
                        // any list.
                        duplicateMessages.AddRange(dedupeResult.DuplicateMessages);
                        continue;
                    }

                    // From here the exam carries only the first occurrence of each question, so
                    // ValidQuestions and the saved questions count the deduplicated list.
                    examData.Questions = dedupeResult.UniqueQuestions;

                    validExams.Add(examData);
                    ValidExams++;
                    ValidQuestions += examData.Questions.Count;
                    // Adding the accepted title to the stored-title set means a later row with the
                    // same title, in any letter case, is caught by the earlier Contains check.
                    existingTitles.Add(examData.Title.ToLowerInvariant()); // Prevent duplicates within import
                }

                // Up to 10 error messages and 10 duplicate messages are appended; nothing has been
                // saved at this point.
                if (validExams.Count == 0)
                {
                    var message = "No valid exams to import.";
                    if (errorMessages.Any())
                        message += $"\n\nErrors:\n{string.Join("\n", errorMessages.Take(10))}";
                    if (duplicateMessages.Any())
                        message += $"\n\nDuplicates:\n{string.Join("\n", duplicateMessages.Take(10))}";
                    
                    _toastService?.ShowError(message, 5);
                    MessageBox.Show(message, "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IsImporting = false;
                    return;
                }

                // Check subscription limit before importing
                if (_subscriptionAccountService != null)
                {
                    // The limit is checked once for the whole batch, so if the count of valid
                    // exams would exceed it, no exam is saved at all.
                    var (canAdd, currentCount, maxAllowed, message) = await _subscriptionAccountService.CanAddExamsAsync(validExams.Count);
                    if (!canAdd)
                    {
                        _toastService?.ShowError(message, 5);
                        MessageBox.Show(message, "Exam Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Warning);
                        IsImporting = false;
                        return;
                    }
                }

                // Import valid exams
                int savedExams = 0;
                int savedQuestions = 0;

                // Each exam is saved, and on failure undone, on its own; one failed exam does not
                // stop the ones after it.
                foreach (var examData in validExams)
                {
                    // Declared outside the try so that the catch can tell whether the exam row was
                    // already saved and needs removing.
                    Exam? exam = null;
                    try
                    {
                        // Create exam
                        exam = new Exam
                        {
                            Title = examData.Title.Trim(),
                            Description = !string.IsNullOrWhiteSpace(examData.Description) ? examData.Description.Trim() : null,
                            Instructions = !string.IsNullOrWhiteSpace(examData.Instructions) ? examData.Instructions : null,
                            DurationMinutes = examData.DurationMinutes,
                            PassingScore = examData.PassingScore,
                            TotalMarks = examData.TotalMarks,
                            QuestionsToDisplay = examData.QuestionsToDisplay,
                            ExamMode = examData.ExamMode,
                            IsActive = examData.IsActive,
                            ShowResults = examData.ShowResults,
                            ShuffleQuestions = examData.ShuffleQuestions,
                            ShuffleOptions = examData.ShuffleOptions,
                            AllowCandidateCorrections = examData.AllowCandidateCorrections,
                            RequiresAccreditation = examData.RequiresAccreditation,
                            ScheduleStartDate = examData.ScheduleStartDate,
                            ScheduleEndDate = examData.ScheduleEndDate,
                            AllowedClasses = !string.IsNullOrWhiteSpace(examData.AllowedClasses) ? examData.AllowedClasses.Trim() : null,
                            CreatedBy = currentUser.Id,
                            CreatedAt = DateTime.UtcNow
                        };

                        // The exam is saved on its own first so that it gets the Id that the
                        // question rows point to through ExamId.
                        await _unitOfWork.Exams.AddAsync(exam);
                        await _unitOfWork.SaveChangesAsync();

                        // Create questions and options
                        int orderIndex = 1;
                        // Questions are numbered from 1 in deduplicated order; the options below
                        // are numbered from 0.
                        foreach (var questionData in examData.Questions)
                        {
                            try
                            {
                                var question = new Question
                                {
                                    ExamId = exam.Id,
                                    QuestionText = questionData.QuestionText.Trim(),
                                    Type = questionData.Type,
                                    Marks = questionData.Marks,
                                    ImageUrl = !string.IsNullOrWhiteSpace(questionData.ImageUrl) ? questionData.ImageUrl.Trim() : null,
                                    OrderIndex = orderIndex++,
                                    CreatedAt = DateTime.UtcNow
                                };

                                // Each question is saved at once to get its Id for the options.
                                // Its options are only added here and are written by the next save
                                // call, which is either the next question's save or the one after
                                // the loop.
                                await _unitOfWork.Questions.AddAsync(question);
                                await _unitOfWork.SaveChangesAsync();

                                // Create options
                                int optionOrder = 0;
                                foreach (var optionData in questionData.Options)
                                {
                                    var option = new QuestionOption
                                    {
                                        QuestionId = question.Id,
                                        OptionText = optionData.OptionText.Trim(),
                                        IsCorrect = optionData.IsCorrect,
                                        OrderIndex = optionOrder++,
                                        CreatedAt = DateTime.UtcNow
                                    };

                                    await _unitOfWork.QuestionOptions.AddAsync(option);
                                }

                                // These counters rise as soon as a question's options are added,
                                // before the exam's final save.
                                savedQuestions++;
                                ImportedQuestions++;
                            }
                            catch (Exception ex)
                            {
                                // The question text is cut to 50 characters for the message.
                                // Rethrowing hands control to the exam-level catch, which records
                                // a second message and undoes the exam.
                                errorMessages.Add($"Error creating question '{questionData.QuestionText.Substring(0, Math.Min(50, questionData.QuestionText.Length))}...': {ex.Message}");
                                Log.Error(ex, "Error creating question for exam {ExamTitle}", examData.Title);
                                throw;
                            }
                        }

                        // This save writes the options of the last question, which no later
                        // question save would flush.
                        await _unitOfWork.SaveChangesAsync();
                        savedExams++;
                        ImportedExams++;
                    }
                    catch (Exception ex)
                    {
                        // The exam counts as an error even though it had passed validation, and
                        // savedExams is not incremented for it.
                        ErrorExams++;
                        errorMessages.Add($"Error creating exam '{examData.Title}': {ex.Message}");
                        Log.Error(ex, "Error creating exam {ExamTitle}", examData.Title);
                        // The failed exam leaves nothing behind: its unsaved rows leave the context, an exam already saved is removed with its questions
                        foreach (var entry in _unitOfWork.Context.ChangeTracker.Entries().Where(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged).ToList())
                            entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                        // A positive Id means the exam row reached the database in an earlier
                        // save, so it is deleted and the deletion saved. If this save throws, the
                        // exception leaves the loop and is reported by the outer catch, and the
                        // remaining exams are not processed.
                        if (exam?.Id > 0)
                        {
                            _unitOfWork.Exams.Remove(exam);
                            await _unitOfWork.SaveChangesAsync();
                        }
                    }
                }

                // Refresh exam list
                _onImportComplete?.Invoke();

                // Show results
                var resultMessage = $"Import completed!\n\n" +
                    $"✅ Successfully imported: {savedExams} exam(s) with {savedQuestions} question(s)";

                // Example: 8 error messages show the first 5 followed by "... and 3 more"; 5 or
                // fewer are all listed. Any error message also switches the final message box to
                // the warning icon.
                if (ErrorExams > 0 || errorMessages.Any())
                {
                    resultMessage += $"\n❌ Failed: {ErrorExams} exam(s)";
                    if (errorMessages.Count <= 5)
                        resultMessage += $"\n\nErrors:\n{string.Join("\n", errorMessages.Take(5))}";
                    else
                        resultMessage += $"\n\nShowing first 5 errors:\n{string.Join("\n", errorMessages.Take(5))}\n... and {errorMessages.Count - 5} more";
                }

                // The count shown is DuplicateExams, while the listed messages can also include
                // duplicate-question notices from exams that failed deduplication.
                if (duplicateMessages.Any())
                {
                    resultMessage += $"\n⚠️ Skipped duplicates: {DuplicateExams}";
                    resultMessage += $"\n\nFirst duplicates:\n{string.Join("\n", duplicateMessages.Take(5))}";
                }

                _toastService?.ShowSuccess($"Imported {savedExams} exam(s) successfully!", 3);
                MessageBox.Show(resultMessage, "Import Complete", 
                    MessageBoxButton.OK, ErrorExams > 0 || errorMessages.Any() ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // Close dialog
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only the ImportExamsDialog bound to this view model is closed, so other open
                    // windows of the same type are left alone.
                    var dialog = Application.Current.Windows.OfType<ImportExamsDialog>().FirstOrDefault(w => w.DataContext == this);
                    dialog?.Close();
                });
            }
            catch (Exception ex)
            {
                // Catches parse failures and any exception that escapes the save loop; the inner
                // exception's message, if there is one, is appended to the message box text.
                _toastService?.ShowError($"Error importing exams: {ex.Message}", 5);
                MessageBox.Show($"Error importing exams: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Error(ex, "Error importing exams");
            }
            finally
            {
                // Runs after every path through the try, including its early returns, so the
                // view's busy state always clears.
                IsImporting = false;
            }
        }

        /// <summary>
        /// Reads both sheets by exact name and returns an empty list if either is missing. Exam
        /// rows and question rows are read separately, then every exam receives its own deep copy
        /// of all question rows. A row that throws is logged and skipped, while a file that cannot
        /// be read is rethrown.
        /// </summary>
        private List<ExamImportData> ParseExcelFile(string filePath)
        {
            var exams = new List<ExamImportData>();

            try
            {
                using var package = new ExcelPackage(new FileInfo(filePath));
                
                // Get Exam Details worksheet
                var examSheet = package.Workbook.Worksheets["Exam Details"];
                if (examSheet == null)
                {
                    Log.Warning("Excel file missing 'Exam Details' sheet");
                    return exams;
                }

                // Get Questions worksheet
                var questionSheet = package.Workbook.Worksheets["Questions"];
                if (questionSheet == null)
                {
                    Log.Warning("Excel file missing 'Questions' sheet");
                    return exams;
                }

                // Parse exams (starting from row 2)
                int examStartRow = 2;
                // Dimension is null for an empty sheet, so the end row falls back to 2 and the
                // loop reads one blank row and skips it.
                int examEndRow = examSheet.Dimension?.End.Row ?? examStartRow;

                for (int examRow = examStartRow; examRow <= examEndRow; examRow++)
                {
                    try
                    {
                        // A row without a title is skipped whatever its other cells hold.
                        var title = examSheet.Cells[examRow, 1].Value?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(title))
                            continue; // Skip empty rows

                        // Blank or unparsable numbers fall back to 60 minutes, 50 passing score,
                        // 100 total marks and 0 to display. ShowResults defaults to true and the
                        // other flags to false, and a blank or unknown mode becomes Local.
                        var examData = new ExamImportData
                        {
                            Title = title,
                            Description = examSheet.Cells[examRow, 2].Value?.ToString()?.Trim() ?? string.Empty,
                            DurationMinutes = GetIntValue(examSheet.Cells[examRow, 3].Value, 60),
                            PassingScore = GetIntValue(examSheet.Cells[examRow, 4].Value, 50),
                            TotalMarks = GetIntValue(examSheet.Cells[examRow, 5].Value, 100),
                            QuestionsToDisplay = GetIntValue(examSheet.Cells[examRow, 6].Value, 0),
                            Instructions = examSheet.Cells[examRow, 7].Value?.ToString()?.Trim() ?? string.Empty,
                            ExamMode = GetExamMode(examSheet.Cells[examRow, 8].Value?.ToString()),
                            IsActive = GetBoolValue(examSheet.Cells[examRow, 9].Value, false),
                            ShowResults = GetBoolValue(examSheet.Cells[examRow, 10].Value, true),
                            ShuffleQuestions = GetBoolValue(examSheet.Cells[examRow, 11].Value, false),
                            ShuffleOptions = GetBoolValue(examSheet.Cells[examRow, 12].Value, false),
                            AllowCandidateCorrections = GetBoolValue(examSheet.Cells[examRow, 13].Value, false),
                            RequiresAccreditation = GetBoolValue(examSheet.Cells[examRow, 14].Value, false),
                            ScheduleStartDate = GetDateTimeValue(examSheet.Cells[examRow, 15].Value),
                            ScheduleEndDate = GetDateTimeValue(examSheet.Cells[examRow, 16].Value),
                            AllowedClasses = examSheet.Cells[examRow, 17].Value?.ToString()?.Trim() ?? string.Empty,
                            Questions = new List<QuestionImportData>()
                        };

                        exams.Add(examData);
                    }
                    catch (Exception ex)
                    {
                        // An exception on one row drops only that row; later rows are still read.
                        Log.Warning(ex, "Error parsing exam row {Row}", examRow);
                    }
                }

                // Parse questions (starting from row 2)
                int questionStartRow = 2;
                // Question rows are read into one shared list because no column in the sheet links
                // a question to an exam.
                int questionEndRow = questionSheet.Dimension?.End.Row ?? questionStartRow;
                var allQuestions = new List<QuestionImportData>();

                for (int qRow = questionStartRow; qRow <= questionEndRow; qRow++)
                {
                    try
                    {
                        var questionText = questionSheet.Cells[qRow, 1].Value?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(questionText))
                            continue; // Skip empty rows

                        // Blank or unknown types become MultipleChoice, and marks default to 1
                        // when the cell is blank or not an integer.
                        var questionType = GetQuestionType(questionSheet.Cells[qRow, 2].Value?.ToString());
                        var marks = GetIntValue(questionSheet.Cells[qRow, 3].Value, 1);
                        // Only non-blank option cells are added, so positions in this list can
                        // differ from column positions when cells are left empty.
                        var options = new List<string>();

                        // Read options (up to 4)
                        for (int optCol = 4; optCol <= 7; optCol++)
                        {
                            var optionText = questionSheet.Cells[qRow, optCol].Value?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(optionText))
                                options.Add(optionText);
                        }

                        // Get correct answer (A, B, C, or D)
                        int correctOptionIndex = -1;
                        // The letter is upper-cased, so "b" works. Anything other than A, B, C or
                        // D gives no correct option unless the TrueFalse fallback below finds one.
                        var correctAnswer = questionSheet.Cells[qRow, 8].Value?.ToString()?.Trim().ToUpperInvariant();
                        if (!string.IsNullOrWhiteSpace(correctAnswer))
                        {
                            // Example of the remap that follows: option cells "X", blank, "Y", "Z"
                            // with answer C give index 2. Column 6 holds "Y" and one non-blank
                            // cell lies before it, so the index becomes 1, which is "Y" in the
                            // compacted list. With answer B the letter names the blank cell, which
                            // yields no correct option.
                            if (correctAnswer == "A") correctOptionIndex = 0;
                            else if (correctAnswer == "B") correctOptionIndex = 1;
                            else if (correctAnswer == "C") correctOptionIndex = 2;
                            else if (correctAnswer == "D") correctOptionIndex = 3;
                        }

                        // The letter names an option cell: blank cells before it are skipped, a blank cell named is no answer
                        if (correctOptionIndex >= 0)
                            correctOptionIndex = string.IsNullOrWhiteSpace(questionSheet.Cells[qRow, 4 + correctOptionIndex].Value?.ToString())
                                ? -1 : Enumerable.Range(4, correctOptionIndex).Count(c => !string.IsNullOrWhiteSpace(questionSheet.Cells[qRow, c].Value?.ToString()));

                        // Handle True/False questions
                        if (questionType == QuestionType.TrueFalse && correctOptionIndex == -1 && options.Count >= 1)
                        {
                            // For true/false, check first option value
                            if (options[0].Equals("True", StringComparison.OrdinalIgnoreCase))
                                correctOptionIndex = 0;
                            else if (options.Count >= 2 && options[1].Equals("False", StringComparison.OrdinalIgnoreCase))
                                correctOptionIndex = 1;
                        }

                        // Without a usable letter, a TrueFalse question whose first option reads
                        // "True" has that option marked correct; otherwise a second option reading
                        // "False" is marked. So a row with "True" and "False" and no letter counts
                        // True as the answer.
                        var questionData = new QuestionImportData
                        {
                            QuestionText = questionText,
                            Type = questionType,
                            Marks = marks,
                            ImageUrl = string.Empty,
                            Options = new List<OptionImportData>()
                        };

                        // Create options with correct answer
                        for (int i = 0; i < options.Count; i++)
                        {
                            // At most one option is marked correct. With index -1 none is, and
                            // ValidateExam then rejects a MultipleChoice or TrueFalse question.
                            questionData.Options.Add(new OptionImportData
                            {
                                OptionText = options[i],
                                IsCorrect = (i == correctOptionIndex)
                            });
                        }

                        allQuestions.Add(questionData);
                    }
                    catch (Exception ex)
                    {
                        // As with exam rows, a question row that throws is logged and left out.
                        Log.Warning(ex, "Error parsing question row {Row}", qRow);
                    }
                }

                // Assign all questions to exams (N×M logic)
                // All questions from the Questions worksheet are assigned to every exam
                foreach (var exam in exams)
                {
                    // Deep copy all questions to this exam
                    exam.Questions = allQuestions.Select(q => new QuestionImportData
                    {
                        QuestionText = q.QuestionText,
                        Type = q.Type,
                        Marks = q.Marks,
                        ImageUrl = q.ImageUrl,
                        Options = q.Options.Select(o => new OptionImportData
                        {
                            OptionText = o.OptionText,
                            IsCorrect = o.IsCorrect
                        }).ToList()
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown so that ImportExamsAsync shows it instead of
                // treating the file as empty.
                Log.Error(ex, "Error parsing Excel file");
                throw;
            }

            // Each exam holds separate question and option objects, so replacing one exam's list
            // during import leaves the other exams untouched.
            return exams;
        }

        /// <summary>
        /// Parses the value's text as an integer, so 60 or "60" work while "60.5" or "sixty" give
        /// the default; null also gives the default.
        /// </summary>
        private int GetIntValue(object? value, int defaultValue)
        {
            if (value == null) return defaultValue;
            if (int.TryParse(value.ToString(), out var result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Tries bool.TryParse first, which accepts "true" or "FALSE" in any case, then the digits
        /// "1" and "0"; anything else, such as "yes", returns the default.
        /// </summary>
        private bool GetBoolValue(object? value, bool defaultValue)
        {
            if (value == null) return defaultValue;
            if (bool.TryParse(value.ToString(), out var result))
                return result;
            if (value.ToString()?.ToLowerInvariant() == "true" || value.ToString() == "1")
                return true;
            if (value.ToString()?.ToLowerInvariant() == "false" || value.ToString() == "0")
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Blank or unparsable text gives null. A parsed value is converted with ToUniversalTime,
        /// which treats a value without a time zone kind as local time.
        /// </summary>
        private DateTime? GetDateTimeValue(object? value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                return null;
            if (DateTime.TryParse(value.ToString(), out var dateTime))
                return dateTime.ToUniversalTime();
            return null;
        }

        /// <summary>
        /// Matches Local, Online or Both, ignoring case and surrounding spaces; blank or any other
        /// text becomes Local.
        /// </summary>
        private ExamMode GetExamMode(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return ExamMode.Local;

            var trimmed = value.Trim();
            if (trimmed.Equals("Local", StringComparison.OrdinalIgnoreCase))
                return ExamMode.Local;
            if (trimmed.Equals("Online", StringComparison.OrdinalIgnoreCase))
                return ExamMode.Online;
            if (trimmed.Equals("Both", StringComparison.OrdinalIgnoreCase))
                return ExamMode.Both;
            return ExamMode.Local;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. "Essay" is accepted as a second name for
        /// ShortAnswer, and blank or unknown text becomes MultipleChoice.
        /// </summary>
        private QuestionType GetQuestionType(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return QuestionType.MultipleChoice;

            var trimmed = value.Trim();
            if (trimmed.Equals("MultipleChoice", StringComparison.OrdinalIgnoreCase))
                return QuestionType.MultipleChoice;
            if (trimmed.Equals("TrueFalse", StringComparison.OrdinalIgnoreCase))
                return QuestionType.TrueFalse;
            if (trimmed.Equals("ShortAnswer", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Essay", StringComparison.OrdinalIgnoreCase))
                return QuestionType.ShortAnswer;
            return QuestionType.MultipleChoice;
        }

        /// <summary>
        /// Collects every error rather than stopping at the first; the caller rejects the exam if
        /// the list is not empty. It runs over the question copies before deduplication.
        /// </summary>
        private List<string> ValidateExam(ExamImportData examData)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(examData.Title))
                errors.Add($"Exam '{examData.Title}': Title is required.");
            
            if (examData.DurationMinutes <= 0)
                errors.Add($"Exam '{examData.Title}': Duration must be greater than 0.");
            
            if (examData.PassingScore < 0)
                errors.Add($"Exam '{examData.Title}': Passing score cannot be negative.");
            
            if (examData.TotalMarks <= 0)
                errors.Add($"Exam '{examData.Title}': Total marks must be greater than 0.");
            
            if (examData.QuestionsToDisplay < 0)
                errors.Add($"Exam '{examData.Title}': Questions to display cannot be negative.");

            foreach (var question in examData.Questions)
            {
                if (string.IsNullOrWhiteSpace(question.QuestionText))
                {
                    errors.Add($"Exam '{examData.Title}': Question text is empty.");
                    continue;
                }
                
                // Because blank or unparsable marks default to 1, only an explicit zero or
                // negative value fails here.
                if (question.Marks <= 0)
                    errors.Add($"Exam '{examData.Title}': Question '{question.QuestionText.Substring(0, Math.Min(50, question.QuestionText.Length))}...' has invalid marks.");
                
                // ShortAnswer questions are not checked for options or for a correct answer.
                if (question.Type == QuestionType.MultipleChoice || question.Type == QuestionType.TrueFalse)
                {
                    if (question.Options.Count < 2)
                        errors.Add($"Exam '{examData.Title}': Question '{question.QuestionText.Substring(0, Math.Min(50, question.QuestionText.Length))}...' must have at least 2 options.");
                    
                    if (question.Options.Count(o => o.IsCorrect) == 0)
                        errors.Add($"Exam '{examData.Title}': Question '{question.QuestionText.Substring(0, Math.Min(50, question.QuestionText.Length))}...' must have at least one correct option.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Keeps the first occurrence of each question by normalized text and drops later ones,
        /// then applies the count rules. IsValid is false when there are no questions, no unique
        /// ones, or fewer unique ones than a positive questionsToDisplay.
        /// </summary>
        private QuestionDeduplicationResult DeduplicateAndValidateQuestions(
            string examTitle,
            List<QuestionImportData> questions,
            int questionsToDisplay)
        {
            var result = new QuestionDeduplicationResult
            {
                IsValid = true,
                UniqueQuestions = new List<QuestionImportData>(),
                Errors = new List<string>(),
                DuplicateMessages = new List<string>()
            };

            if (questions == null || questions.Count == 0)
            {
                result.Errors.Add($"Exam '{examTitle}': No questions found.");
                result.IsValid = false;
                return result;
            }

            var seenQuestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var question in questions)
            {
                // Example: "What is 2 + 2?" and "what is 2+2 ?" both normalize to "WHATIS2+2?", so
                // the second is skipped as a duplicate.
                var normalizedQuestion = NormalizeQuestionText(question.QuestionText);
                // Text made only of whitespace normalizes to empty. It is skipped with a notice
                // and is not counted as an error by itself.
                if (string.IsNullOrWhiteSpace(normalizedQuestion))
                {
                    result.DuplicateMessages.Add($"Exam '{examTitle}': Empty question text found and skipped.");
                    continue;
                }

                if (seenQuestions.Contains(normalizedQuestion))
                {
                    result.DuplicateMessages.Add(
                        $"Exam '{examTitle}': Duplicate question '{Truncate(question.QuestionText, 80)}' found in import file and skipped.");
                    continue;
                }

                seenQuestions.Add(normalizedQuestion);
                result.UniqueQuestions.Add(question);
            }

            var uniqueCount = result.UniqueQuestions.Count;

            if (uniqueCount == 0)
            {
                result.Errors.Add($"Exam '{examTitle}': No valid unique questions found after removing duplicates.");
                result.IsValid = false;
                return result;
            }

            // Example: QuestionsToDisplay 10 with 8 unique questions fails. A value of 0 skips
            // this check, and having more unique questions than required passes.
            if (questionsToDisplay > 0 && uniqueCount < questionsToDisplay)
            {
                result.Errors.Add(
                    $"Exam '{examTitle}': After removing duplicates, only {uniqueCount} unique question(s) remain, " +
                    $"which is less than the required {questionsToDisplay} question(s) to display. " +
                    $"Please ensure the import file has at least {questionsToDisplay} unique questions.");
                result.IsValid = false;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Removes every whitespace character, including inner spaces, and upper-cases the rest
        /// with invariant rules; punctuation is kept, so "2+2?" and "2+2" stay different.
        /// </summary>
        private static string NormalizeQuestionText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var builder = new System.Text.StringBuilder(text.Length);
            foreach (var ch in text)
            {
                if (!char.IsWhiteSpace(ch))
                    builder.Append(char.ToUpperInvariant(ch));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Example: a 100-character text with maxLength 80 becomes its first 80 characters, with
        /// trailing spaces removed, plus "...". Null becomes empty, and shorter text is returned
        /// unchanged.
        /// </summary>
        private static string Truncate(string? value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? string.Empty;

            return value.Substring(0, maxLength).TrimEnd() + "...";
        }
    }
}
