/*
 * Checks that the question template the import dialog writes can be read back by its own parsers.
 * The template is written as .csv and parsed. Its lines are then split with the same view model's
 * CSV splitter and copied into a "Questions" sheet, which is parsed again. Both paths must give
 * the same four questions. A second test checks that an answer letter keeps pointing at its own
 * column when option cells are blank.
 */
using System.Collections;
using System.Reflection;
using CBT.Admin.ViewModels;
using CBT.Shared.Models;
using OfficeOpenXml;

namespace CBT.Tests;

/// <summary>
/// Question import (Test › Manage Questions › Import): the template the dialog downloads is read back by its parsers
/// </summary>
public class TestQuestionImportTests
{
    private static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Reflection is used because the parsed items are seen only through IList, not as a
    /// compile-time type.
    /// </summary>
    private static object Get(object item, string property) => item.GetType().GetProperty(property)!.GetValue(item)!;

    private static void AssertTemplateQuestions(IList parsed)
    {
        var questions = parsed.Cast<object>().ToList();
        Assert.Equal(
            new object[] { QuestionType.MultipleChoice, QuestionType.TrueFalse, QuestionType.ShortAnswer, QuestionType.MultipleChoice },
            questions.Select(q => Get(q, "QuestionType")));
        // Only the ShortAnswer question carries 5 marks in the template.
        Assert.Equal(new object[] { 1, 1, 5, 1 }, questions.Select(q => Get(q, "Marks")));
        // The index is zero-based, and -1 means no option is correct, as for the ShortAnswer row.
        // The last question's index 1 selects "4".
        Assert.Equal(new object[] { 0, 0, -1, 1 }, questions.Select(q => Get(q, "CorrectAnswerIndex")));
        Assert.Equal(new[] { "3", "4", "5", "6" }, (List<string>)Get(questions[3], "Options"));
        // A ShortAnswer question yields an empty option list, not null.
        Assert.Empty((List<string>)Get(questions[2], "Options"));
    }

    [Fact]
    public void DownloadedTemplate_IsParsedIntoItsQuestions_FromCsvAndXlsx()
    {
        var csv = Path.Combine(Path.GetTempPath(), $"questions_{Guid.NewGuid():N}.csv");
        var xlsx = Path.ChangeExtension(csv, ".xlsx");
        var viewModel = new ImportQuestionsViewModel(null, new Exam { Id = 1, Title = "Maths" });
        try
        {
            // .csv template as the dialog writes it (the .xlsx one needs GDI+ to fit its columns, absent here)
            Call(viewModel, "GenerateExcelTemplate", csv);
            AssertTemplateQuestions((IList)Call(viewModel, "ParseQuestionFile", csv)!);

            // the same rows in a "Questions" sheet
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Questions");
                var lines = File.ReadAllLines(csv);
                for (var row = 0; row < lines.Length; row++)
                {
                    // The view model's own splitter is used so quoting in the template is undone
                    // exactly as the CSV parser does it.
                    var cells = (List<string>)Call(viewModel, "ParseCsvLine", lines[row])!;
                    for (var col = 0; col < cells.Count; col++)
                        sheet.Cells[row + 1, col + 1].Value = cells[col] == "" ? null : cells[col];
                }
                package.SaveAs(new FileInfo(xlsx));
            }
            AssertTemplateQuestions((IList)Call(viewModel, "ParseQuestionFile", xlsx)!);
        }
        finally
        {
            File.Delete(csv);
            File.Delete(xlsx);
        }
    }

    [Fact]
    public void BlankOptionCell_BeforeTheAnswer_KeepsTheLetterOnItsOption()
    {
        var csv = Path.Combine(Path.GetTempPath(), $"questions_{Guid.NewGuid():N}.csv");
        var viewModel = new ImportQuestionsViewModel(null, new Exam { Id = 1, Title = "Maths" });
        try
        {
            // In the first row, C names the third option column ("5") although the first column is
            // blank. In the second row, C again names "5" with blanks around it. In the last row,
            // B names a blank cell.
            File.WriteAllLines(csv, new[]
            {
                "Question Text,Question Type,Marks,Option 1,Option 2,Option 3,Option 4,Correct Answer",
                "What is 2 + 3?,MultipleChoice,1,,4,5,6,C",
                "What is 1 + 4?,MultipleChoice,1,3,,5,,C",
                "What is 1 + 1?,MultipleChoice,1,2,,5,,B"
            });
            var questions = ((IList)Call(viewModel, "ParseQuestionFile", csv)!).Cast<object>().ToList();
            // Each of the first two questions must index the option "5", so blank cells must not
            // shift the letter onto another option.
            Assert.Equal(new[] { "5", "5" }, questions.Take(2).Select(q => ((List<string>)Get(q, "Options"))[(int)Get(q, "CorrectAnswerIndex")]));
            // An answer letter pointing at a blank option gives -1, meaning no correct option.
            Assert.Equal(-1, Get(questions[2], "CorrectAnswerIndex"));
        }
        finally
        {
            File.Delete(csv);
        }
    }
}
