/*
 * Builds candidate user accounts from a CSV file for a WPF dialog. SelectFile stores a file path.
 * ImportCandidatesAsync checks the subscription, reads rows through ParseCsvFile and ParseCsvLine,
 * and sorts each row as a duplicate, an error or valid. Rows are checked against stored candidates
 * and against earlier rows of the same file. Valid rows are staged through the unit of work and
 * written by one SaveChangesAsync call. The observable counters are reset at the start of each
 * import and updated as rows are classified and staged. DownloadTemplateAsync writes a sample file
 * whose header uses the first column name the parser looks for in each slot.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using Serilog;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels;

public partial class ImportCandidatesViewModel : ObservableObject
{
    /// <summary>
    /// The only required dependency. The import command still checks it for null before use.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Every use goes through a null-conditional call, so with no toast service the toasts are
    /// simply skipped.
    /// </summary>
    private readonly IToastService? _toastService;
    /// <summary>
    /// Invoked only after SaveChangesAsync succeeds, so the caller can refresh. It is not invoked
    /// on any early return.
    /// </summary>
    private readonly Action? _onImportComplete;
    /// <summary>
    /// When null, the candidate-limit check in ImportCandidatesAsync is skipped entirely.
    /// </summary>
    private readonly ISubscriptionAccountService? _subscriptionAccountService;

    /// <summary>
    /// Display name only. SelectFile sets it together with the full path below, which is what the
    /// import reads.
    /// </summary>
    [ObservableProperty]
    private string _selectedFileName = string.Empty;

    [ObservableProperty]
    private string _selectedFilePath = string.Empty;

    /// <summary>
    /// Set to true by SelectFile after a confirmed choice. Nothing in this class sets it back to
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _hasSelectedFile;

    /// <summary>
    /// True from the counter reset in ImportCandidatesAsync until its finally block runs.
    /// </summary>
    [ObservableProperty]
    private bool _isImporting;

    /// <summary>
    /// Counts the rows ParseCsvFile returned, not the physical lines. Blank, "//", too-short and
    /// name-and-email-less lines are never counted.
    /// </summary>
    [ObservableProperty]
    private int _totalRows;

    [ObservableProperty]
    private int _validRows;

    /// <summary>
    /// Covers both rows already stored as candidates and repeats within the same file.
    /// </summary>
    [ObservableProperty]
    private int _duplicateRows;

    /// <summary>
    /// Includes validation failures and also rows whose AddAsync threw. A row that throws there was
    /// already counted in ValidRows.
    /// </summary>
    [ObservableProperty]
    private int _errorRows;

    /// <summary>
    /// Incremented after AddAsync, before SaveChangesAsync runs, so it counts staged rows rather
    /// than persisted ones.
    /// </summary>
    [ObservableProperty]
    private int _importedRows;

    public ImportCandidatesViewModel(IUnitOfWork unitOfWork, IToastService? toastService = null, Action? onImportComplete = null, ISubscriptionAccountService? subscriptionAccountService = null)
    {
        _unitOfWork = unitOfWork;
        _toastService = toastService;
        _onImportComplete = onImportComplete;
        _subscriptionAccountService = subscriptionAccountService;
    }

    /// <summary>
    /// Cancelling the dialog leaves any previous selection untouched.
    /// </summary>
    [RelayCommand]
    private void SelectFile()
    {
        // The second filter lets any file be chosen. Its content is still read line by line as
        // CSV.
        var dialog = new OpenFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            Title = "Select CSV File to Import Candidates"
        };

        if (dialog.ShowDialog() == true)
        {
            SelectedFilePath = dialog.FileName;
            SelectedFileName = Path.GetFileName(dialog.FileName);
            HasSelectedFile = true;
            Log.Information("Selected CSV file for import: {FileName}", SelectedFileName);
        }
    }

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = "candidate_import_template.csv",
                Title = "Save Template CSV File"
            };

            if (dialog.ShowDialog() == true)
            {
                // Generate sample CSV content
                // Note: Leaving registration number empty will auto-generate it
                var csvContent = "FullName,Email,RegistrationNumber,Phone,ClassName\n" +
                               "John Doe,john.doe@example.com,REG001,08012345678,Class A\n" +
                               "Jane Smith,jane.smith@example.com,REG002,08023456789,Class B\n" +
                               "Sam Rivers,,MMM121,,Class C\n";

                // Encoding.UTF8 writes a byte order mark. ReadAllLines with the same encoding
                // strips it, so the first header name still matches in ParseCsvFile. The third
                // sample row leaves Email and Phone empty, which the import accepts, because email
                // is validated only when present.
                await File.WriteAllTextAsync(dialog.FileName, csvContent, Encoding.UTF8);
                _toastService?.ShowSuccess("Template downloaded successfully!", 3);
                Log.Information("Template CSV downloaded to: {FilePath}", dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            // Failures are reported by toast and log only, with no rethrow to the command.
            _toastService?.ShowError($"Error downloading template: {ex.Message}", 5);
            Log.Error(ex, "Error downloading template CSV");
        }
    }

    /// <summary>
    /// The checks run in a fixed order: file, database, subscription, parse, classify, limit,
    /// stage, save, report. Any early return before the try block leaves the counters from the
    /// previous run in place.
    /// </summary>
    [RelayCommand]
    private async Task ImportCandidatesAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedFilePath) || !File.Exists(SelectedFilePath))
        {
            _toastService?.ShowError("Please select a valid CSV file first.", 5);
            return;
        }

        // Subscription lookups below resolve a service from the running App at call time. If the
        // app, provider or service is absent, the subscription checks are skipped and the import
        // proceeds.
        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection is not available.", 5);
            return;
        }

        // Check subscription status before allowing import
        var app = System.Windows.Application.Current as App;
        var serviceProvider = app?.GetServiceProvider();
        var subscriptionStatusService = serviceProvider?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;

        if (subscriptionStatusService != null)
        {
            // The expired check wins over CanCreateContent. DaysExpired of 1 reads "1 day" and 3
            // reads "3 days".
            var subscriptionStatusResult = await subscriptionStatusService.GetSubscriptionStatusAsync();
            if (subscriptionStatusResult.IsExpired)
            {
                var message = $"Your subscription has expired {subscriptionStatusResult.DaysExpired} day{(subscriptionStatusResult.DaysExpired == 1 ? "" : "s")} ago. Please renew your subscription to import candidates.\n\nPlease renew your subscription on the Subscription Account page.";
                _toastService?.ShowError("Subscription Expired", 5);
                // The warning dialog is marshalled onto the UI dispatcher. The return follows it,
                // so nothing is parsed.
                System.Windows.Application.Current.Dispatcher.Invoke(() => ModernDialogService.ShowWarning("Subscription Expired", message, "OK"));
                return;
            }
            if (!subscriptionStatusResult.CanCreateContent)
            {
                var message = "Your subscription does not allow importing candidates. Please renew your subscription.\n\nPlease renew your subscription on the Subscription Account page.";
                _toastService?.ShowError("Subscription Required", 5);
                System.Windows.Application.Current.Dispatcher.Invoke(() => ModernDialogService.ShowWarning("Subscription Required", message, "OK"));
                return;
            }
        }

        try
        {
            // Reset before parsing so the bound counters describe only this run.
            IsImporting = true;
            TotalRows = 0;
            ValidRows = 0;
            DuplicateRows = 0;
            ErrorRows = 0;
            ImportedRows = 0;

            _toastService?.ShowInfo("Importing candidates... Please wait.", 3);

            // Parse CSV file
            var candidates = ParseCsvFile(SelectedFilePath);
            TotalRows = candidates.Count;

            // The early return still passes through finally, which clears IsImporting.
            if (candidates.Count == 0)
            {
                _toastService?.ShowError("No valid candidates found in the file. Please check the format.", 5);
                MessageBox.Show("No valid candidates found in the file.\n\nPlease ensure:\n- The file has a header row\n- Candidates follow the template format\n- At least one candidate row exists",
                    "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Get existing users to check for duplicates
            var existingCandidates = (await _unitOfWork.Users.FindAsync(u => u.Role == UserRole.Candidate)).ToList();
            var existingEmails = new HashSet<string>(
                existingCandidates.Where(u => !string.IsNullOrWhiteSpace(u.Email)).Select(u => u.Email.ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);
            // Registration numbers are kept as stored. The comparer makes the later Contains calls
            // case-insensitive.
            var existingRegNumbers = new HashSet<string>(
                existingCandidates.Where(u => !string.IsNullOrWhiteSpace(u.RegistrationNumber)).Select(u => u.RegistrationNumber!).Where(r => !string.IsNullOrWhiteSpace(r)),
                StringComparer.OrdinalIgnoreCase);

            // Validate and import candidates
            var validCandidates = new List<CandidateImportData>();
            var duplicateMessages = new List<string>();
            var errorMessages = new List<string>();

            // Each row gets one outcome, and the first matching rule wins. The rules run in this
            // order: stored email, stored registration number, missing name, bad email format,
            // repeated email in the file, repeated registration number in the file. For example, a
            // row with a stored email and a blank name counts as a duplicate, not an error.
            foreach (var candidate in candidates)
            {
                // Check for duplicates
                if (!string.IsNullOrWhiteSpace(candidate.Email) && existingEmails.Contains(candidate.Email.ToLowerInvariant()))
                {
                    duplicateMessages.Add($"Row {candidate.RowNumber}: Email '{candidate.Email}' already exists.");
                    DuplicateRows++;
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(candidate.RegistrationNumber) && existingRegNumbers.Contains(candidate.RegistrationNumber))
                {
                    duplicateMessages.Add($"Row {candidate.RowNumber}: Registration Number '{candidate.RegistrationNumber}' already exists.");
                    DuplicateRows++;
                    continue;
                }

                // Validate required fields
                if (string.IsNullOrWhiteSpace(candidate.FullName))
                {
                    errorMessages.Add($"Row {candidate.RowNumber}: Full Name is required.");
                    ErrorRows++;
                    continue;
                }

                // At least one of Email or RegistrationNumber should be provided for login
                // If Email is missing but RegistrationNumber is present, that's okay
                // If both are missing, generate RegistrationNumber automatically

                if (!string.IsNullOrWhiteSpace(candidate.Email) && !IsValidEmail(candidate.Email))
                {
                    // Email is validated only when present, so a blank email passes this step.
                    errorMessages.Add($"Row {candidate.RowNumber}: Invalid email format '{candidate.Email}'.");
                    ErrorRows++;
                    continue;
                }

                // Check for duplicate in current import batch
                if (!string.IsNullOrWhiteSpace(candidate.Email) && validCandidates.Any(c => !string.IsNullOrWhiteSpace(c.Email) && c.Email.Equals(candidate.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    duplicateMessages.Add($"Row {candidate.RowNumber}: Duplicate email '{candidate.Email}' in import file.");
                    DuplicateRows++;
                    continue;
                }

                // Rows with a blank registration number never match here; they receive generated
                // numbers during saving. The scans over validCandidates grow with each accepted
                // row.
                if (!string.IsNullOrWhiteSpace(candidate.RegistrationNumber) && validCandidates.Any(c => c.RegistrationNumber.Equals(candidate.RegistrationNumber, StringComparison.OrdinalIgnoreCase)))
                {
                    duplicateMessages.Add($"Row {candidate.RowNumber}: Duplicate registration number '{candidate.RegistrationNumber}' in import file.");
                    DuplicateRows++;
                    continue;
                }

                validCandidates.Add(candidate);
                ValidRows++;
            }

            // Check candidate limit before importing
            if (_subscriptionAccountService != null && validCandidates.Count > 0)
            {
                // The count asked for covers every valid row. If it is refused, nothing is staged,
                // and IsImporting is cleared here and again in finally.
                var canAdd = await _subscriptionAccountService.CanAddCandidatesAsync(validCandidates.Count);
                if (!canAdd.IsAllowed)
                {
                    _toastService?.ShowError(canAdd.Message, 5);
                    MessageBox.Show(canAdd.Message, "Candidate Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IsImporting = false;
                    return;
                }
            }

            // Save valid candidates
            int savedCount = 0;
            // Collects per-row exceptions from the staging loop. They are merged into
            // errorMessages for the summary.
            var importErrors = new List<string>();
            foreach (var candidateData in validCandidates)
            {
                try
                {
                    // Generate registration number first if not provided (used for password)
                    string registrationNumber = candidateData.RegistrationNumber;
                    // Generated numbers are drawn from GenerateRegistrationNumber.
                    if (string.IsNullOrWhiteSpace(registrationNumber))
                    {
                        registrationNumber = GenerateRegistrationNumber();
                        // Ensure uniqueness
                        int retryCount = 0;
                        // Allows up to ten further draws while the value is in the set. The set
                        // holds stored candidate numbers plus numbers taken earlier in this loop.
                        while (existingRegNumbers.Contains(registrationNumber) && retryCount < 10)
                        {
                            registrationNumber = GenerateRegistrationNumber();
                            retryCount++;
                        }
                        // Add to existing set to prevent duplicates within the same import
                        if (!existingRegNumbers.Contains(registrationNumber))
                        {
                            // Recording the number here lets later generated numbers in the same
                            // batch avoid it.
                            existingRegNumbers.Add(registrationNumber);
                        }
                    }

                    // Generate username
                    var username = GenerateUsername(candidateData, registrationNumber);

                    // Ensure username is unique
                    var existingUser = await _unitOfWork.Users.FindAsync(u => u.Username == username);
                    // At this point registrationNumber is never blank, so the base username is the
                    // upper-cased registration number. This lookup covers all users, not only
                    // candidates. On a clash, suffixes are tried in turn: "REG001" becomes
                    // "REG0011", then "REG0012", with one query per attempt.
                    if (existingUser?.Any() == true)
                    {
                        // Add suffix to make unique
                        int counter = 1;
                        string newUsername;
                        do
                        {
                            newUsername = $"{username}{counter}";
                            counter++;
                        } while ((await _unitOfWork.Users.FindAsync(u => u.Username == newUsername))?.Any() == true);
                        username = newUsername;
                    }

                    // Use registration number as password (users can change it later)
                    string password = registrationNumber;
                    // ParseCsvFile already trimmed the field, and generated numbers contain no
                    // spaces. So the hashed password and the stored, trimmed registration number
                    // hold the same text.
                    var passwordHash = HashPassword(password);

                    // Email is stored lower-cased, or as an empty string when blank. Phone and
                    // ClassName become null when blank.
                    var user = new User
                    {
                        Username = username,
                        PasswordHash = passwordHash,
                        FullName = candidateData.FullName.Trim(),
                        Email = !string.IsNullOrWhiteSpace(candidateData.Email) ? candidateData.Email.Trim().ToLowerInvariant() : string.Empty,
                        RegistrationNumber = registrationNumber.Trim(),
                        Phone = !string.IsNullOrWhiteSpace(candidateData.Phone) ? candidateData.Phone.Trim() : null,
                        ClassName = !string.IsNullOrWhiteSpace(candidateData.ClassName) ? candidateData.ClassName.Trim() : null,
                        Role = UserRole.Candidate,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    // Only stages the user. It is persisted by the single SaveChangesAsync after
                    // the loop.
                    await _unitOfWork.Users.AddAsync(user);
                    savedCount++;
                    
                    // Add to existing sets to prevent duplicates in the same import batch
                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        existingEmails.Add(user.Email.ToLowerInvariant());
                    }
                    else
                    {
                        existingEmails.Add(string.Empty); // Add empty string to prevent duplicates with empty emails
                    }
                    
                    if (!string.IsNullOrWhiteSpace(user.RegistrationNumber))
                    {
                        // Later generated registration numbers in this loop are checked against
                        // this set.
                        existingRegNumbers.Add(user.RegistrationNumber);
                    }
                    
                    ImportedRows++;
                }
                catch (Exception ex)
                {
                    // One failing row does not stop the loop. savedCount and ImportedRows are not
                    // incremented for it.
                    ErrorRows++;
                    importErrors.Add($"Row {candidateData.RowNumber}: Error saving candidate - {ex.Message}");
                    Log.Error(ex, "Error importing candidate at row {RowNumber}", candidateData.RowNumber);
                }
            }

            // Save changes to database
            try
            {
                // On failure the method logs, toasts and returns. It skips the refresh callback,
                // the summary and the dialog close, while finally still clears IsImporting.
                await _unitOfWork.SaveChangesAsync();
                Log.Information("Successfully imported {Count} candidates", savedCount);
            }
            catch (Exception saveEx)
            {
                Log.Error(saveEx, "Error saving candidates to database");
                _toastService?.ShowError($"Error saving candidates: {saveEx.Message}", 5);
                return;
            }

            // Notify parent to refresh
            _onImportComplete?.Invoke();

            // The summary is built from savedCount, ErrorRows and the collected message lists.
            var resultMessage = $"Import completed!\n\n" +
                              $"✅ Successfully imported: {savedCount} candidate(s)";

            errorMessages.AddRange(importErrors);
            // At most five error lines are listed. With eight errors, the first five are shown,
            // followed by "... and 3 more".
            if (ErrorRows > 0)
            {
                resultMessage += $"\n❌ Failed: {ErrorRows} candidate(s)";
                if (errorMessages.Count <= 5)
                {
                    resultMessage += $"\n\nErrors:\n{string.Join("\n", errorMessages.Take(5))}";
                }
                else
                {
                    resultMessage += $"\n\nShowing first 5 errors:\n{string.Join("\n", errorMessages.Take(5))}\n... and {errorMessages.Count - 5} more";
                }
            }

            if (duplicateMessages.Count > 0)
            {
                // Shows the duplicate total and up to the first five duplicate messages.
                resultMessage += $"\n⚠️ Skipped duplicates: {DuplicateRows}";
                resultMessage += $"\n\nFirst duplicates:\n{string.Join("\n", duplicateMessages.Take(5))}";
            }

            // The success toast is shown whenever this point is reached, including when savedCount
            // is zero.
            _toastService?.ShowSuccess($"Imported {savedCount} candidate(s) successfully!", 3);
            // Uses the warning icon whenever any row failed validation or staging.
            MessageBox.Show(resultMessage, "Import Complete", 
                MessageBoxButton.OK, ErrorRows > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // Close the dialog
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Finds the open import dialog bound to this instance. If none is found, nothing
                // is closed.
                var dialog = System.Windows.Application.Current.Windows
                    .OfType<Views.ImportCandidatesDialog>()
                    .FirstOrDefault(w => w.DataContext == this);
                dialog?.Close();
            });
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-row and save blocks, such as a file read error in
            // ParseCsvFile. The inner exception message is appended when present.
            _toastService?.ShowError($"Error importing candidates: {ex.Message}", 5);
            MessageBox.Show($"Error importing candidates: {ex.Message}\n\n{ex.InnerException?.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Log.Error(ex, "Error importing candidates");
        }
        finally
        {
            IsImporting = false;
        }
    }

    /// <summary>
    /// Reads the whole file at once. It returns rows whose fields are trimmed and never null, each
    /// tagged with its physical line number.
    /// </summary>
    private List<CandidateImportData> ParseCsvFile(string filePath)
    {
        var candidates = new List<CandidateImportData>();

        // A header row and at least one data row are required.
        var allLines = System.IO.File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
        // A header line plus at least one more line are required. Otherwise the result is empty.
        if (allLines.Length < 2)
            return candidates;

        // Build a case-insensitive map of column names to indexes.
        var headers = ParseCsvLine(allLines[0].Trim());
        // Header names are matched ignoring case. If a name repeats, the later column index
        // overwrites the earlier one.
        var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Count; i++)
            headerMap[headers[i].Trim()] = i;

        // Each nested GetValueOrDefault supplies the fallback, so earlier aliases win. A file with
        // both "FullName" and "Full Name" uses "FullName".
        int fullNameColumn = headerMap.GetValueOrDefault("FullName", headerMap.GetValueOrDefault("Full Name", -1));
        int emailColumn = headerMap.GetValueOrDefault("Email", -1);
        int regColumn = headerMap.GetValueOrDefault("RegistrationNumber", headerMap.GetValueOrDefault("Registration Number", headerMap.GetValueOrDefault("RegNumber", -1)));
        int phoneColumn = headerMap.GetValueOrDefault("Phone", headerMap.GetValueOrDefault("Phone Number", headerMap.GetValueOrDefault("PhoneNumber", -1)));
        int classColumn = headerMap.GetValueOrDefault("ClassName", headerMap.GetValueOrDefault("Class Name", headerMap.GetValueOrDefault("Class", -1)));

        // Both columns must exist in the header, even though individual email values may be blank.
        if (fullNameColumn < 0 || emailColumn < 0)
        {
            Log.Warning("CSV file missing required columns: FullName and Email");
            return candidates;
        }

        // Lines are split before quote handling, so a quoted field containing a line break is cut
        // into separate lines.
        for (int lineIndex = 1; lineIndex < allLines.Length; lineIndex++)
        {
            var trimmed = allLines[lineIndex].Trim();
            // Lines starting with "//" are skipped as comments, but they still consume row
            // numbers.
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("//")) continue;

            var fields = ParseCsvLine(trimmed);
            // Rows too short to reach both required columns are dropped silently and not counted.
            // For example, with FullName at index 0 and Email at 1, a row needs at least two
            // fields.
            if (fields.Count <= Math.Max(fullNameColumn, emailColumn))
                continue;

            // A 1-based file line number: the header is row 1, so the first data line is row 2.
            // This is what the user sees in messages.
            int rowNumber = lineIndex + 1;
            try
            {
                var fullName = fullNameColumn < fields.Count ? fields[fullNameColumn].Trim() : string.Empty;
                var email = emailColumn < fields.Count ? fields[emailColumn].Trim() : string.Empty;

                // Rows with neither a name nor an email are skipped without being counted.
                if (string.IsNullOrWhiteSpace(fullName) && string.IsNullOrWhiteSpace(email)) continue;

                candidates.Add(new CandidateImportData
                {
                    FullName = fullName,
                    Email = email,
                    RegistrationNumber = regColumn >= 0 && regColumn < fields.Count ? fields[regColumn].Trim() : string.Empty,
                    Phone = phoneColumn >= 0 && phoneColumn < fields.Count ? fields[phoneColumn].Trim() : string.Empty,
                    ClassName = classColumn >= 0 && classColumn < fields.Count ? fields[classColumn].Trim() : string.Empty,
                    RowNumber = rowNumber
                });
            }
            catch (Exception ex)
            {
                // A failing row is logged and skipped. The remaining lines are still parsed.
                Log.Warning(ex, "Error parsing CSV row {RowNumber}", rowNumber);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Splits one line on commas outside quotes. A quote anywhere toggles quoting and is not kept.
    /// Inside quotes a doubled quote yields one literal quote. For example, a,"b,c","d""e" gives a,
    /// then b,c, then d"e. An empty line yields a single empty field, and a trailing comma yields a
    /// trailing empty field.
    /// </summary>
    private List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var currentField = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // The pair check runs only while inside quotes. Outside quotes, two quote
                // characters just toggle quoting twice and add nothing.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // Escaped quote
                    currentField.Append('"');
                    i++; // Skip next quote
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(currentField.ToString());
                currentField.Clear();
            }
            else
            {
                currentField.Append(c);
            }
        }

        // Always adds the field under construction, so the count is one more than the number of
        // unquoted commas.
        fields.Add(currentField.ToString()); // Add last field

        return fields;
    }

    /// <summary>
    /// The registration number wins. Failing that, the name is used: several words give the first
    /// word plus the last word's initial, lower-cased, so "Alpha Beta Gamma" becomes "alphag". A
    /// single word gives that word with spaces removed and lower-cased. Otherwise the result is
    /// "user_" followed by the current UTC tick count.
    /// </summary>
    private string GenerateUsername(CandidateImportData candidate, string registrationNumber)
    {
        // Use registration number if available (preferred)
        if (!string.IsNullOrWhiteSpace(registrationNumber))
        {
            return registrationNumber.ToUpperInvariant();
        }

        // Otherwise generate from name
        if (!string.IsNullOrWhiteSpace(candidate.FullName))
        {
            var nameParts = candidate.FullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (nameParts.Length >= 2)
            {
                return $"{nameParts[0]}{nameParts[^1][0]}".ToLowerInvariant(); // e.g., JohnD
            }
            return candidate.FullName.Replace(" ", "").ToLowerInvariant();
        }

        return $"user_{DateTime.UtcNow.Ticks}";
    }

    private string GenerateRegistrationNumber()
    {
        // Generate 6-8 character alphanumeric registration number
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // GetInt32 excludes its upper bound, so the length is 6, 7 or 8. Each character is drawn
        // uniformly from the 36 letters and digits.
        var length = System.Security.Cryptography.RandomNumberGenerator.GetInt32(6, 9);
        return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[System.Security.Cryptography.RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }

    /// <summary>
    /// Unsalted SHA-256 over the UTF-8 bytes, encoded as Base64. The same password always gives the
    /// same 44-character string.
    /// </summary>
    private string HashPassword(string password)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(hashBytes);
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            // Any parse exception, such as a FormatException for malformed input, counts as
            // invalid.
            return false;
        }
    }

    /// <summary>
    /// One parsed CSV row. The string properties default to empty, and RowNumber is the physical
    /// line number from ParseCsvFile.
    /// </summary>
    private class CandidateImportData
    {
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string RegistrationNumber { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public int RowNumber { get; set; }
    }
}
