/*
 * Imports exam questions from an .xlsx workbook or a .csv file, and writes a sample template in
 * either format. BrowseFile stores the chosen path. ImportAsync parses that path through
 * ParseQuestionFile into QuestionImportData rows, drops rows whose normalized text repeats within
 * the file or matches a question already in the exam, then saves each remaining question and its
 * options through the unit of work one at a time. A failure on one row is counted and reported
 * while later rows continue. Results go to toasts, a message box, or the in-dialog error panel
 * bound to the ErrorDialog properties.
 */
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for the Excel-based question import dialog.
/// </summary>
public partial class ImportQuestionsViewModel : ObservableObject
{
    /// <summary>
    /// May be null. ImportAsync then stops with a toast, while browsing and template download still
    /// work without a database.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    /// <summary>
    /// Each new question takes this exam's Id as its ExamId, and the duplicate lookup is limited to
    /// that Id. QuestionsToDisplay drives the low-count warning.
    /// </summary>
    private readonly Exam _exam;
    /// <summary>
    /// Optional. Every toast call goes through ?., so nothing is shown when it is null.
    /// </summary>
    private readonly IToastService? _toastService;
    /// <summary>
    /// Invoked once after the save loop, even when every row failed. It is not invoked on any of
    /// the early returns in ImportAsync.
    /// </summary>
    private readonly Action? _onImportComplete;

    [ObservableProperty]
    private string _selectedFileName = string.Empty;

    [ObservableProperty]
    private bool _hasSelectedFile;

    [ObservableProperty]
    private bool _isImporting;

    /// <summary>
    /// The in-dialog error panel state is set together by ShowErrorDialog and cleared together by
    /// DismissErrorDialog. Only the all-duplicates abort in ImportAsync opens it.
    /// </summary>
    [ObservableProperty]
    private bool _isErrorDialogVisible;

    [ObservableProperty]
    private string _errorDialogTitle = string.Empty;

    [ObservableProperty]
    private string _errorDialogMessage = string.Empty;

    [ObservableProperty]
    private string _errorDialogDetails = string.Empty;

    [ObservableProperty]
    private bool _hasErrorDialogDetails;

    /// <summary>
    /// Holds the full path, while SelectedFileName holds only the file name for display.
    /// ImportAsync reads this field, not the displayed name.
    /// </summary>
    private string? _selectedFilePath;

    public ImportQuestionsViewModel(
        IUnitOfWork? unitOfWork,
        Exam exam,
        IToastService? toastService = null,
        Action? onImportComplete = null)
    {
        _unitOfWork = unitOfWork;
        _exam = exam;
        _toastService = toastService;
        _onImportComplete = onImportComplete;
    }

    [RelayCommand]
    private void DownloadTemplate()
    {
        try
        {
            // The format of the template follows the extension of the saved name:
            // GenerateExcelTemplate writes a workbook for .xlsx and CSV text for anything else.
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = "Questions_Template.xlsx",
                Title = "Save Questions Template"
            };

            if (saveDialog.ShowDialog() == true)
            {
                GenerateExcelTemplate(saveDialog.FileName);
                _toastService?.ShowSuccess($"Template downloaded successfully to:\n{saveDialog.FileName}", 3);
            }
        }
        catch (Exception ex)
        {
            // A failure is reported twice, by toast and by a blocking message box.
            _toastService?.ShowError($"Error downloading template: {ex.Message}", 5);
            MessageBox.Show($"Error downloading template: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void BrowseFile()
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title = "Select Excel File to Import Questions"
            };

            // ShowDialog returns bool?. Cancel gives false, so the previous selection and its path
            // stay unchanged.
            if (dialog.ShowDialog() == true)
            {
                SelectedFileName = Path.GetFileName(dialog.FileName);
                HasSelectedFile = true;
                _selectedFilePath = dialog.FileName;
            }
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error selecting file: {ex.Message}", 5);
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // Existence is checked again at import time, because the file may have been moved or
        // deleted after it was browsed.
        if (string.IsNullOrWhiteSpace(_selectedFilePath) || !File.Exists(_selectedFilePath))
        {
            _toastService?.ShowError("Please select a valid file first.", 5);
            return;
        }

        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection not available.", 5);
            return;
        }

        try
        {
            // IsImporting is set inside the try, so the finally clears it on every exit: the early
            // returns below, and a parse exception such as the .xls rejection, which reaches the
            // outer catch.
            IsImporting = true;
            _toastService?.ShowInfo("Importing questions... Please wait.", 3);

            // Parse the Excel/CSV file
            List<QuestionImportData> questions = ParseQuestionFile(_selectedFilePath);
            Serilog.Log.Information("Parsed {Count} question row(s) from {File}", questions.Count, _selectedFilePath);

            if (questions.Count == 0)
            {
                _toastService?.ShowError("No valid questions found in the file. Please check the format.", 5);
                MessageBox.Show(
                    "No valid questions found in the file.\n\n" +
                    "Please ensure:\n" +
                    "- The file is a .xlsx Excel workbook or .csv file\n" +
                    "- The file has a header row\n" +
                    "- Questions follow the template format\n" +
                    "- At least one question row exists",
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Duplicate detection: load existing questions and compare normalized text.
            var existingQuestions = (await _unitOfWork.Questions.FindAsync(q => q.ExamId == _exam.Id)).ToList();
            // Existing texts are normalized the same way as upload rows. For example, "What is
            // 2+2?" and "what is 2 + 2 ?" both become "WHATIS2+2?" and count as the same question.
            var existingTexts = new HashSet<string>(
                existingQuestions.Select(q => NormalizeQuestionText(q.QuestionText)),
                StringComparer.OrdinalIgnoreCase);

            // New questions are numbered after the highest existing OrderIndex, with a negative
            // maximum clamped to 0. With existing indexes 1..7, new rows get 8, 9 and so on. The
            // counter is incremented before each save attempt, so a row that later fails still
            // uses up a number.
            int maxOrderIndex = existingQuestions.Any() ? Math.Max(0, existingQuestions.Max(q => q.OrderIndex)) : 0;

            var uniqueQuestions = new List<QuestionImportData>();
            var uploadSeenTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicateMessages = new List<string>();

            foreach (var q in questions)
            {
                // Each row is checked in three steps: empty text, a repeat within the file, then
                // an existing question. A text enters uploadSeenTexts only when the row is
                // accepted, so the first copy in the file is kept and later copies are skipped.
                var normalized = NormalizeQuestionText(q.QuestionText);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    duplicateMessages.Add($"Row {q.RowNumber}: Question text is empty and was skipped.");
                    continue;
                }

                // A text that both repeats in the file and already exists in the exam is never
                // added to uploadSeenTexts. Every copy of it is therefore reported as "already
                // exists" rather than as an upload duplicate.
                if (uploadSeenTexts.Contains(normalized))
                {
                    duplicateMessages.Add($"Row {q.RowNumber}: \"{Truncate(q.QuestionText, 80)}\" is a duplicate in the upload file and was skipped.");
                    continue;
                }

                if (existingTexts.Contains(normalized))
                {
                    duplicateMessages.Add($"Row {q.RowNumber}: \"{Truncate(q.QuestionText, 80)}\" already exists in this exam and was skipped.");
                    continue;
                }

                uploadSeenTexts.Add(normalized);
                uniqueQuestions.Add(q);
            }

            // This is counted before anything is saved, so rows that fail later still count toward
            // it. Example: 8 distinct existing texts plus 3 accepted rows gives 11, which triggers
            // the warning below when QuestionsToDisplay is 20.
            int uniqueTotal = existingTexts.Count + uniqueQuestions.Count;

            // If nothing unique remains, abort early with a clear explanation.
            if (uniqueQuestions.Count == 0)
            {
                _toastService?.ShowError("No unique questions remain after removing duplicates. Please review the file.", 5);
                // This abort uses the in-dialog panel rather than a message box. The details hold
                // at most 10 skip messages.
                ShowErrorDialog(
                    "Import Aborted",
                    "Every question in the uploaded file is either a duplicate or already exists in this exam.",
                    BuildDuplicateSummary("Duplicates detected", duplicateMessages));
                return;
            }

            // Warn when the exam will hold fewer unique questions than it displays.
            string questionsToDisplayWarning = string.Empty;
            // A QuestionsToDisplay of zero or less turns the check off. The warning does not stop
            // the import.
            if (_exam.QuestionsToDisplay > 0 && uniqueTotal < _exam.QuestionsToDisplay)
            {
                questionsToDisplayWarning =
                    $"This exam is set to display {_exam.QuestionsToDisplay} question(s), but after this import it will have {uniqueTotal} unique question(s). Import will continue. Add more questions before publishing so candidates can receive a full paper.";
                Serilog.Log.Warning(
                    "Question import for exam {ExamId} has {UniqueCount} unique question(s), fewer than QuestionsToDisplay {QuestionsToDisplay}",
                    _exam.Id, uniqueTotal, _exam.QuestionsToDisplay);
            }

            questions = uniqueQuestions;

            int savedCount = 0;
            int errorCount = 0;
            List<string> errors = new List<string>();

            foreach (var questionData in questions)
            {
                // Declared outside the try so the catch can tell whether the question was already
                // saved. Its Id becomes positive after the first SaveChangesAsync.
                Question? question = null;
                try
                {
                    // Create question
                    question = new Question
                    {
                        ExamId = _exam.Id,
                        QuestionText = questionData.QuestionText,
                        Type = questionData.QuestionType,
                        Marks = questionData.Marks,
                        OrderIndex = ++maxOrderIndex,
                        CreatedAt = DateTime.UtcNow
                    };

                    // The question is saved before its options, because each option needs the Id
                    // that the save assigns to question.Id.
                    await _unitOfWork.Questions.AddAsync(question);
                    await _unitOfWork.SaveChangesAsync();

                    // Add options for MCQ and TrueFalse
                    if (questionData.QuestionType == QuestionType.MultipleChoice || questionData.QuestionType == QuestionType.TrueFalse)
                    {
                        // The option checks run after the question is saved, so a failing row
                        // removes the saved question again. ShortAnswer rows skip this whole block
                        // and are saved with no options.
                        if (questionData.Options.Count < 2)
                        {
                            errorCount++;
                            errors.Add($"Question '{questionData.QuestionText.Substring(0, Math.Min(50, questionData.QuestionText.Length))}...': Requires at least 2 options");
                            _unitOfWork.Questions.Remove(question);
                            await _unitOfWork.SaveChangesAsync();
                            continue;
                        }

                        // CorrectAnswerIndex is -1 when the letter was missing, unrecognized or
                        // pointed at a blank cell (TrueFalse rows may have defaulted it to 0). It
                        // indexes the non-blank Options list.
                        if (questionData.CorrectAnswerIndex < 0 || questionData.CorrectAnswerIndex >= questionData.Options.Count)
                        {
                            errorCount++;
                            errors.Add($"Question '{questionData.QuestionText.Substring(0, Math.Min(50, questionData.QuestionText.Length))}...': Invalid correct answer index");
                            _unitOfWork.Questions.Remove(question);
                            await _unitOfWork.SaveChangesAsync();
                            continue;
                        }

                        // OrderIndex runs from 1, and IsCorrect compares the 0-based position. For
                        // Paris, London, Berlin, Madrid with index 0, Paris is marked correct and
                        // the options get OrderIndex 1 to 4.
                        int optionIndex = 1;
                        foreach (string optionText in questionData.Options)
                        {
                            if (string.IsNullOrWhiteSpace(optionText))
                                continue;

                            var option = new QuestionOption
                            {
                                QuestionId = question.Id,
                                OptionText = optionText,
                                IsCorrect = questionData.CorrectAnswerIndex == optionIndex - 1,
                                OrderIndex = optionIndex++,
                                CreatedAt = DateTime.UtcNow
                            };

                            await _unitOfWork.QuestionOptions.AddAsync(option);
                        }

                        // All options of one question are added first, then saved in a single
                        // call.
                        await _unitOfWork.SaveChangesAsync();
                    }

                    savedCount++;
                }
                catch (Exception ex)
                {
                    // Entities that are still Added or Modified are detached first, so the
                    // SaveChangesAsync that removes the question does not also write this row's
                    // unsaved options.
                    errorCount++;
                    errors.Add($"Question '{questionData.QuestionText.Substring(0, Math.Min(50, questionData.QuestionText.Length))}...': {ex.Message}");
                    // The failed row leaves nothing behind: its unsaved rows leave the context, a question already saved is removed
                    foreach (var entry in _unitOfWork.Context.ChangeTracker.Entries().Where(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged).ToList())
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    // An Id above 0 means the first save succeeded, so the question row exists and
                    // must be deleted.
                    if (question?.Id > 0)
                    {
                        _unitOfWork.Questions.Remove(question);
                        await _unitOfWork.SaveChangesAsync();
                    }
                }
            }

            _onImportComplete?.Invoke();

            string resultMessage = $"Import completed!\n\n✅ Successfully imported: {savedCount} question(s)";
            if (errorCount > 0)
            {
                resultMessage += $"\n❌ Failed: {errorCount} question(s)";
                // At most five errors are listed. With 8 errors the message shows the first 5 and
                // then "... and 3 more".
                if (errors.Count <= 5)
                {
                    resultMessage += $"\n\nErrors:\n{string.Join("\n", errors.Take(5))}";
                }
                else
                {
                    resultMessage += $"\n\nShowing first 5 errors:\n{string.Join("\n", errors.Take(5))}\n... and {errors.Count - 5} more";
                }
            }

            // Up to five skip messages are shown here, and the count covers empty, in-file and
            // existing-question skips alike.
            if (duplicateMessages.Count > 0)
            {
                resultMessage += $"\n⚠️ Skipped duplicates: {duplicateMessages.Count}";
                resultMessage += $"\n\nFirst duplicates:\n{string.Join("\n", duplicateMessages.Take(5))}";
            }

            if (!string.IsNullOrWhiteSpace(questionsToDisplayWarning))
            {
                resultMessage += $"\n\n⚠️ {questionsToDisplayWarning}";
            }

            // The toast picks by priority: any errors, then the low-count warning, then plain
            // success.
            if (errorCount > 0)
            {
                _toastService?.ShowError($"Imported {savedCount} question(s) with {errorCount} error(s).", 5);
            }
            else if (!string.IsNullOrWhiteSpace(questionsToDisplayWarning))
            {
                _toastService?.ShowSuccess($"Imported {savedCount} question(s). More questions are needed to match the display count.", 3);
            }
            else
            {
                _toastService?.ShowSuccess($"Imported {savedCount} question(s) successfully!", 3);
            }

            MessageBox.Show(resultMessage, "Import Complete", MessageBoxButton.OK,
                errorCount > 0 || !string.IsNullOrWhiteSpace(questionsToDisplayWarning) ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // Close the dialog on the UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = Application.Current.Windows.OfType<Views.ImportQuestionsDialog>().FirstOrDefault(w => w.DataContext == this);
                dialog?.Close();
            });
        }
        catch (Exception ex)
        {
            // This catch covers parse failures, the duplicate lookup, and any exception thrown by
            // the cleanup save inside the per-row catch. Rows saved before that point stay saved.
            _toastService?.ShowError($"Error importing questions: {ex.Message}", 5);
            MessageBox.Show(
                $"Error importing questions: {ex.Message}\n\n{ex.InnerException?.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsImporting = false;
        }
    }

    private List<QuestionImportData> ParseQuestionFile(string filePath)
    {
        // The parser is chosen by extension: .xls is rejected, .xlsx is read with EPPlus, and
        // anything else, including no extension, is parsed as CSV.
        string ext = Path.GetExtension(filePath);

        if (ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The old Excel .xls format is not supported. Please save the file as .xlsx or .csv and try again.");
        }

        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return ParseExcelFile(filePath);
        }

        return ParseCsvFile(filePath);
    }

    private List<QuestionImportData> ParseExcelFile(string filePath)
    {
        var questions = new List<QuestionImportData>();

        // EPPlus needs a license context before a package is used. This static setting applies to
        // the whole process.
        OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;

        using var package = new OfficeOpenXml.ExcelPackage(new FileInfo(filePath));
        // A sheet named "Questions", the name the template uses, is preferred; otherwise the first
        // sheet is read.
        var worksheet = package.Workbook.Worksheets["Questions"]
                        ?? package.Workbook.Worksheets.FirstOrDefault();
        // Dimension is null when the sheet has no used cells, and then an empty list is returned.
        if (worksheet?.Dimension == null)
        {
            Serilog.Log.Warning("Excel file {File} has no worksheet data", filePath);
            return questions;
        }

        int rowCount = worksheet.Dimension.End.Row;

        // Skip header row (row 1)
        for (int row = 2; row <= rowCount; row++)
        {
            // Columns are fixed: A holds the text, B the type, C the marks, D to G four options,
            // and H the answer letter. The sheet row number is passed on for messages, with the
            // header in row 1.
            string? questionText = worksheet.Cells[row, 1]?.Value?.ToString()?.Trim() ?? string.Empty;

            // Skip template instruction rows or empty rows
            if (string.IsNullOrWhiteSpace(questionText) || questionText.StartsWith("//"))
                continue;

            var questionData = BuildQuestionFromFields(
                questionText,
                worksheet.Cells[row, 2]?.Value?.ToString(),
                worksheet.Cells[row, 3]?.Value?.ToString(),
                new[]
                {
                    worksheet.Cells[row, 4]?.Value?.ToString(),
                    worksheet.Cells[row, 5]?.Value?.ToString(),
                    worksheet.Cells[row, 6]?.Value?.ToString(),
                    worksheet.Cells[row, 7]?.Value?.ToString(),
                },
                worksheet.Cells[row, 8]?.Value?.ToString(),
                row);

            if (questionData != null)
            {
                questions.Add(questionData);
            }
        }

        Serilog.Log.Information("Parsed {Count} question(s) from Excel file {File}", questions.Count, filePath);
        return questions;
    }

    private List<QuestionImportData> ParseCsvFile(string filePath)
    {
        var questions = new List<QuestionImportData>();
        // Each physical line is parsed on its own by ParseCsvLine.
        string[] lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);

        // A file with only a header line, or empty, yields no questions.
        if (lines.Length < 2)
            return questions;

        // Skip header
        for (int lineNum = 1; lineNum < lines.Length; lineNum++)
        {
            string line = lines[lineNum].Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                continue;

            var columns = ParseCsvLine(line);
            // Lines with fewer than three columns are skipped without a message. The conditional
            // reads below turn missing trailing columns into null.
            if (columns.Count < 3)
                continue;

            // lineNum + 1 turns the 0-based array index into a 1-based line number, so it matches
            // spreadsheet row numbering with the header as row 1.
            var questionData = BuildQuestionFromFields(
                columns[0],
                columns.Count > 1 ? columns[1] : null,
                columns.Count > 2 ? columns[2] : null,
                new[]
                {
                    columns.Count > 3 ? columns[3] : null,
                    columns.Count > 4 ? columns[4] : null,
                    columns.Count > 5 ? columns[5] : null,
                    columns.Count > 6 ? columns[6] : null,
                },
                columns.Count > 7 ? columns[7] : null,
                lineNum + 1);

            if (questionData != null)
            {
                questions.Add(questionData);
            }
        }

        return questions;
    }

    private QuestionImportData? BuildQuestionFromFields(
        string? questionText,
        string? typeValue,
        string? marksValue,
        IEnumerable<string?> optionValues,
        string? correctAnswerValue,
        int rowNumber)
    {
        // Shared by both parsers. It returns null for blank text or text starting with "//", and
        // both callers drop null results.
        questionText = questionText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(questionText) || questionText.StartsWith("//"))
            return null;

        var questionType = ParseQuestionType(typeValue);
        // Blank or non-integer marks default to 1. For example, "2.5" or "five" both give 1.
        if (!int.TryParse(marksValue?.Trim(), out int marks))
        {
            marks = 1;
        }

        // cells keeps all four positions, blanks included, so the letter can be mapped. options
        // keeps only the non-blank texts that get saved.
        var cells = optionValues
            .Select(option => option?.Trim() ?? string.Empty)
            .ToList();
        var options = cells
            .Where(option => !string.IsNullOrWhiteSpace(option))
            .ToList();

        // The letter names an option cell: blank cells before it are skipped, a blank cell named is no answer
        int correctAnswerIndex = ParseCorrectAnswerIndex(correctAnswerValue);
        // Trace: with cells Paris, "", Berlin, Madrid and letter C, position 2 holds Berlin. One
        // non-blank cell comes before it, so the index is 1 into options Paris, Berlin, Madrid,
        // which is Berlin. Letter B names the blank cell and gives -1.
        if (correctAnswerIndex >= 0)
            correctAnswerIndex = string.IsNullOrWhiteSpace(cells[correctAnswerIndex]) ? -1 : cells.Take(correctAnswerIndex).Count(c => !string.IsNullOrWhiteSpace(c));

        // A TrueFalse row without a usable letter is given the first option as the answer when
        // that option reads "True".
        if (questionType == QuestionType.TrueFalse
            && correctAnswerIndex == -1
            && options.Count >= 1
            && options[0].Equals("True", StringComparison.OrdinalIgnoreCase))
        {
            correctAnswerIndex = 0;
        }

        return new QuestionImportData
        {
            QuestionText = questionText,
            QuestionType = questionType,
            Marks = marks,
            Options = options,
            CorrectAnswerIndex = correctAnswerIndex,
            RowNumber = rowNumber
        };
    }

    /// <summary>
    /// Enum names are tried first, ignoring case. Enum.TryParse also accepts numeric strings. Blank
    /// or unrecognized text falls back to MultipleChoice, so a misspelled type imports as multiple
    /// choice.
    /// </summary>
    private static QuestionType ParseQuestionType(string? typeStr)
    {
        typeStr = typeStr?.Trim() ?? string.Empty;

        if (Enum.TryParse<QuestionType>(typeStr, ignoreCase: true, out var directMatch))
        {
            return directMatch;
        }

        return typeStr.ToLowerInvariant() switch
        {
            "multiple choice" or "mcq" => QuestionType.MultipleChoice,
            "true/false" or "true false" or "tf" => QuestionType.TrueFalse,
            "sa" or "short answer" => QuestionType.ShortAnswer,
            _ => QuestionType.MultipleChoice
        };
    }

    /// <summary>
    /// Only the letters A to D are recognized, in either case after trimming. Anything else, such
    /// as "E", "1" or blank, gives -1.
    /// </summary>
    private static int ParseCorrectAnswerIndex(string? correctAnswer)
    {
        correctAnswer = correctAnswer?.Trim().ToUpperInvariant();

        return correctAnswer switch
        {
            "A" => 0,
            "B" => 1,
            "C" => 2,
            "D" => 3,
            _ => -1 // Invalid
        };
    }

    /// <summary>
    /// A quote toggles quoted mode, a doubled quote inside quotes adds one literal quote, and a
    /// comma splits only outside quotes. Example: "a, ""b""",c becomes [a, "b"] and [c].
    /// </summary>
    private List<string> ParseCsvLine(string line)
    {
        var columns = new List<string>();
        var currentColumn = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    currentColumn.Append('"');
                    i++; // Skip next quote
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                columns.Add(currentColumn.ToString());
                currentColumn.Clear();
            }
            else
            {
                currentColumn.Append(c);
            }
        }

        // The last field is added after the loop, so the result always has at least one column.
        // "x," gives "x" and an empty string.
        columns.Add(currentColumn.ToString());
        return columns;
    }

    /// <summary>
    /// Normalizes question text for duplicate comparison by removing whitespace
    /// and performing a case-insensitive comparison.
    /// </summary>
    private static string NormalizeQuestionText(string? text)
    {
        // Example: " The  Earth is round. " becomes "THEEARTHISROUND.". Texts that differ only in
        // spacing or letter case therefore compare equal.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Strip whitespace and convert to uppercase for comparison
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Example: a 100-character text keeps its first 80 characters, drops trailing spaces and adds
    /// "...". Null gives an empty string.
    /// </summary>
    private static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value ?? string.Empty;
        }

        return value[..maxLength].TrimEnd() + "...";
    }

    /// <summary>
    /// Lists up to 10 bulleted messages under the header. With 13 messages, the last line reads
    /// "…and 3 more.". An empty or null list gives an empty string, which hides the details
    /// section.
    /// </summary>
    private static string BuildDuplicateSummary(string header, List<string> duplicates)
    {
        if (duplicates == null || duplicates.Count == 0)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"{header}:");
        foreach (var message in duplicates.Take(10))
        {
            builder.AppendLine($"• {message}");
        }

        if (duplicates.Count > 10)
        {
            builder.AppendLine($"…and {duplicates.Count - 10} more.");
        }

        return builder.ToString();
    }

    [RelayCommand]
    private void DismissErrorDialog()
    {
        IsErrorDialogVisible = false;
        ErrorDialogTitle = string.Empty;
        ErrorDialogMessage = string.Empty;
        ErrorDialogDetails = string.Empty;
        HasErrorDialogDetails = false;
    }

    /// <summary>
    /// HasErrorDialogDetails is derived from details, so a blank details string hides that part of
    /// the panel.
    /// </summary>
    private void ShowErrorDialog(string title, string message, string details)
    {
        ErrorDialogTitle = title;
        ErrorDialogMessage = message;
        ErrorDialogDetails = details;
        HasErrorDialogDetails = !string.IsNullOrWhiteSpace(details);
        IsErrorDialogVisible = true;
    }

    /// <summary>
    /// The template rows follow the column layout the parsers read. The TrueFalse sample has
    /// options only in D and E, and the ShortAnswer sample has no options or letter.
    /// </summary>
    private void GenerateExcelTemplate(string filePath)
    {
        if (filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            // Generate .xlsx template using EPPlus
            OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;

            using var package = new OfficeOpenXml.ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Questions");

            // Headers
            worksheet.Cells[1, 1].Value = "Question Text";
            worksheet.Cells[1, 2].Value = "Question Type";
            worksheet.Cells[1, 3].Value = "Marks";
            worksheet.Cells[1, 4].Value = "Option 1";
            worksheet.Cells[1, 5].Value = "Option 2";
            worksheet.Cells[1, 6].Value = "Option 3";
            worksheet.Cells[1, 7].Value = "Option 4";
            worksheet.Cells[1, 8].Value = "Correct Answer";

            // Format headers
            using (var headerRange = worksheet.Cells[1, 1, 1, 8])
            {
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
            }

            // Example rows
            worksheet.Cells[2, 1].Value = "What is the capital of France?";
            worksheet.Cells[2, 2].Value = "MultipleChoice";
            worksheet.Cells[2, 3].Value = 1;
            worksheet.Cells[2, 4].Value = "Paris";
            worksheet.Cells[2, 5].Value = "London";
            worksheet.Cells[2, 6].Value = "Berlin";
            worksheet.Cells[2, 7].Value = "Madrid";
            worksheet.Cells[2, 8].Value = "A";

            worksheet.Cells[3, 1].Value = "The Earth is round.";
            worksheet.Cells[3, 2].Value = "TrueFalse";
            worksheet.Cells[3, 3].Value = 1;
            worksheet.Cells[3, 4].Value = "True";
            worksheet.Cells[3, 5].Value = "False";
            worksheet.Cells[3, 8].Value = "A";

            worksheet.Cells[4, 1].Value = "Explain the concept of gravity.";
            worksheet.Cells[4, 2].Value = "ShortAnswer";
            worksheet.Cells[4, 3].Value = 5;

            worksheet.Cells[5, 1].Value = "What is 2 + 2?";
            worksheet.Cells[5, 2].Value = "MultipleChoice";
            worksheet.Cells[5, 3].Value = 1;
            worksheet.Cells[5, 4].Value = "3";
            worksheet.Cells[5, 5].Value = "4";
            worksheet.Cells[5, 6].Value = "5";
            worksheet.Cells[5, 7].Value = "6";
            worksheet.Cells[5, 8].Value = "B";

            // Column widths are fitted only after every cell is filled, so they match the longest
            // sample text.
            worksheet.Cells.AutoFitColumns();
            package.SaveAs(new FileInfo(filePath));
        }
        else
        {
            // Generate CSV template
            var csvLines = new List<string>
            {
                "Question Text,Question Type,Marks,Option 1,Option 2,Option 3,Option 4,Correct Answer",
                "\"What is the capital of France?\",MultipleChoice,1,Paris,London,Berlin,Madrid,A",
                "\"The Earth is round.\",TrueFalse,1,True,False,,,A",
                "\"Explain the concept of gravity.\",ShortAnswer,5,,,,,,",
                "\"What is 2 + 2?\",MultipleChoice,1,3,4,5,6,B"
            };

            // The ShortAnswer CSV line has one more comma than the header, giving nine columns.
            // ParseCsvFile reads only the first eight.
            File.WriteAllLines(filePath, csvLines, System.Text.Encoding.UTF8);
        }
    }

    /// <summary>
    /// One parsed row. CorrectAnswerIndex points into Options, which holds only non-blank options,
    /// and -1 means no answer. RowNumber is the file row used in skip messages.
    /// </summary>
    private class QuestionImportData
    {
        public string QuestionText { get; set; } = string.Empty;
        public QuestionType QuestionType { get; set; }
        public int Marks { get; set; }
        public List<string> Options { get; set; } = new();
        public int CorrectAnswerIndex { get; set; } = -1;
        public int RowNumber { get; set; }
    }
}
