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

    private static object Get(object item, string property) => item.GetType().GetProperty(property)!.GetValue(item)!;

    private static void AssertTemplateQuestions(IList parsed)
    {
        var questions = parsed.Cast<object>().ToList();
        Assert.Equal(
            new object[] { QuestionType.MultipleChoice, QuestionType.TrueFalse, QuestionType.ShortAnswer, QuestionType.MultipleChoice },
            questions.Select(q => Get(q, "QuestionType")));
        Assert.Equal(new object[] { 1, 1, 5, 1 }, questions.Select(q => Get(q, "Marks")));
        Assert.Equal(new object[] { 0, 0, -1, 1 }, questions.Select(q => Get(q, "CorrectAnswerIndex")));
        Assert.Equal(new[] { "3", "4", "5", "6" }, (List<string>)Get(questions[3], "Options"));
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
}
