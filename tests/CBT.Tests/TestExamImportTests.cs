/*
 * Writes a two-sheet workbook to a temporary file and reads it back with the import view model's
 * non-public ParseExcelFile, reached by reflection. Each data row of "Exam Details" becomes one
 * exam, and every row of "Questions" is attached to every exam, near-duplicates included. The
 * parsed question lists then go to DeduplicateAndValidateQuestions, whose result depends on how
 * many questions the exam must show.
 */
using System.Reflection;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;
using OfficeOpenXml;

namespace CBT.Tests;

/// <summary>
/// Test import from Excel (Test › Manage › Import): every question goes to every exam; duplicates are dropped before saving
/// </summary>
public class TestExamImportTests
{
    /// <summary>
    /// Looks up a non-public instance method by name and invokes it. If the name is missing, the
    /// null result makes the call throw instead of the test passing silently.
    /// </summary>
    private static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    [Fact]
    public void ExcelWorkbook_GivesEachExamAllQuestions_AndDuplicatesAreDropped()
    {
        // The "N" format gives 32 hex digits without hyphens, so concurrent runs get distinct file
        // names.
        var path = Path.Combine(Path.GetTempPath(), $"exams_{Guid.NewGuid():N}.xlsx");
        // The test relies on neither parsing nor deduplication touching the constructor's
        // dependency.
        var viewModel = new ImportExamsViewModel(null!);
        try
        {
            using (var package = new ExcelPackage())
            {
                // Row 1 stays as the header, so exam data starts on row 2. Columns are chosen by
                // position, not by header text.
                var exams = package.Workbook.Worksheets.Add("Exam Details");
                exams.Cells[2, 1].Value = "Maths";
                exams.Cells[2, 3].Value = 30;
                exams.Cells[2, 6].Value = 3;
                exams.Cells[2, 8].Value = "Online";
                // The English row gives only a title. Its duration falls back to the default
                // checked below (60).
                exams.Cells[3, 1].Value = "English";
                var questions = package.Workbook.Worksheets.Add("Questions");
                // Each row holds text, type, marks, four options and an answer letter. The third
                // row differs from the first only in case and spacing.
                object[][] rows =
                {
                    new object[] { "What is 2 + 2?", "MultipleChoice", 2, "3", "4", "5", "6", "B" },
                    new object[] { "The sky is blue", "TrueFalse", 1, "True", "False", "", "", "" },
                    new object[] { "  what is 2+2 ?", "MultipleChoice", 2, "3", "4", "5", "6", "B" }
                };
                // Offsets convert to Excel's 1-based cells and skip the header row.
                for (var r = 0; r < rows.Length; r++)
                    for (var c = 0; c < rows[r].Length; c++)
                        questions.Cells[r + 2, c + 1].Value = rows[r][c];
                package.SaveAs(new FileInfo(path));
            }

            var parsed = (List<ExamImportData>)Call(viewModel, "ParseExcelFile", path)!;
            Assert.Equal(new[] { "Maths", "English" }, parsed.Select(e => e.Title));
            Assert.Equal((30, ExamMode.Online, 60), (parsed[0].DurationMinutes, parsed[0].ExamMode, parsed[1].DurationMinutes));
            // All three raw rows, the near-duplicate included, reach each exam, because duplicates
            // are only removed later.
            Assert.All(parsed, e => Assert.Equal(3, e.Questions.Count));
            Assert.Equal("4", parsed[0].Questions[0].Options.Single(o => o.IsCorrect).OptionText);
            // The TrueFalse row has no answer letter, yet "True" is expected to be marked correct.
            Assert.Equal("True", parsed[1].Questions[1].Options.Single(o => o.IsCorrect).OptionText);

            // Two unique questions remain: enough for an exam that shows all, not for one that must show 3
            var english = (QuestionDeduplicationResult)Call(viewModel, "DeduplicateAndValidateQuestions", "English", parsed[1].Questions, 0)!;
            Assert.True(english.IsValid);
            Assert.Equal(2, english.UniqueQuestions.Count);
            // The spacing and case variant of "What is 2 + 2?" counts as one duplicate.
            Assert.Single(english.DuplicateMessages);
            var maths = (QuestionDeduplicationResult)Call(viewModel, "DeduplicateAndValidateQuestions", "Maths", parsed[0].Questions, 3)!;
            Assert.False(maths.IsValid);
        }
        finally
        {
            // File.Delete does not throw when the file does not exist, so cleanup is harmless if
            // saving failed.
            File.Delete(path);
        }
    }
}
