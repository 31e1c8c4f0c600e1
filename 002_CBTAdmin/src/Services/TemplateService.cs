/*
 * Exports blank candidate and test templates, each with one header row and one sample row, as CSV
 * or as an Excel workbook chosen by configuration. Each public method reads its format and default
 * file name, shows a save dialog on the UI dispatcher, then writes the file on a background thread
 * through one of four private writers. Success and failure are both logged and shown to the user
 * as toasts. Cancelling and failing both return null, while success returns the chosen path.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using OfficeOpenXml;
using Serilog;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for exporting candidate and test templates
    /// </summary>
    public class TemplateService : ITemplateService
    {
        /// <summary>
        /// Supplies the TemplateSettings format and default file name keys for each template type.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IToastService _toastService;

        public TemplateService(IConfiguration configuration, IToastService toastService)
        {
            _configuration = configuration;
            _toastService = toastService;
        }

        /// <summary>
        /// Export candidate registration template
        /// </summary>
        public async Task<string?> ExportCandidateTemplateAsync()
        {
            try
            {
                // Any format other than "CSV", compared case-insensitively through ToUpper,
                // produces an Excel file.
                var format = _configuration["TemplateSettings:CandidateTemplate:Format"] ?? "CSV";
                var defaultFileName = _configuration["TemplateSettings:CandidateTemplate:DefaultFileName"] ?? "CandidateTemplate.csv";

                string? savedPath = null;

                // Show save file dialog on UI thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // WPF dialogs must run on the UI thread, hence the dispatcher call;
                    // Application.Current must exist for this to work.
                    var saveDialog = new SaveFileDialog
                    {
                        FileName = defaultFileName,
                        Filter = format.ToUpper() == "CSV" 
                            ? "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
                            : "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                        FilterIndex = 1,
                        Title = "Save Candidate Template"
                    };

                    // ShowDialog returns bool?, so both false and null count as a cancel and leave
                    // savedPath null.
                    if (saveDialog.ShowDialog() == true)
                    {
                        savedPath = saveDialog.FileName;
                    }
                });

                // The null returned on cancel is the same as on failure, so callers can't tell the
                // two apart from the result alone.
                if (string.IsNullOrEmpty(savedPath))
                {
                    return null; // User cancelled
                }

                // Generate template on background thread
                await Task.Run(() =>
                {
                    // The file is written off the UI thread; exceptions thrown here surface at the
                    // await and reach the catch below.
                    if (format.ToUpper() == "CSV")
                    {
                        ExportCandidateTemplateCSV(savedPath);
                    }
                    else
                    {
                        ExportCandidateTemplateExcel(savedPath);
                    }
                });

                Log.Information("Candidate template exported successfully to: {SavedPath}", savedPath);
                // The toast names only the folder, not the full file path.
                _toastService.ShowSuccess($"Candidate template saved successfully to:\n{Path.GetDirectoryName(savedPath)}", 3);

                return savedPath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting candidate template");
                _toastService.ShowError($"Failed to export candidate template:\n{ex.Message}", 5);
                return null;
            }
        }

        /// <summary>
        /// Export test creation template
        /// </summary>
        public async Task<string?> ExportTestTemplateAsync()
        {
            try
            {
                // Unlike the candidate template, the test template defaults to Excel.
                var format = _configuration["TemplateSettings:TestTemplate:Format"] ?? "Excel";
                var defaultFileName = _configuration["TemplateSettings:TestTemplate:DefaultFileName"] ?? "TestTemplate.xlsx";

                string? savedPath = null;

                // Show save file dialog on UI thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var saveDialog = new SaveFileDialog
                    {
                        FileName = defaultFileName,
                        Filter = format.ToUpper() == "CSV" 
                            ? "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
                            : "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                        FilterIndex = 1,
                        Title = "Save Test Template"
                    };

                    if (saveDialog.ShowDialog() == true)
                    {
                        savedPath = saveDialog.FileName;
                    }
                });

                if (string.IsNullOrEmpty(savedPath))
                {
                    return null; // User cancelled
                }

                // Generate template on background thread
                await Task.Run(() =>
                {
                    if (format.ToUpper() == "CSV")
                    {
                        ExportTestTemplateCSV(savedPath);
                    }
                    else
                    {
                        ExportTestTemplateExcel(savedPath);
                    }
                });

                Log.Information("Test template exported successfully to: {SavedPath}", savedPath);
                _toastService.ShowSuccess($"Test template saved successfully to:\n{Path.GetDirectoryName(savedPath)}", 3);

                return savedPath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting test template");
                _toastService.ShowError($"Failed to export test template:\n{ex.Message}", 5);
                return null;
            }
        }

        #region Private Methods

        private void ExportCandidateTemplateCSV(string filePath)
        {
            var sb = new StringBuilder();
            // The column order here matches the Excel candidate template, and the sample row shows
            // the expected value formats.
            sb.AppendLine("RegistrationNumber,FullName,Email,PhoneNumber,ClassName,SeatNumber,DateOfBirth,Gender");
            sb.AppendLine("REG001,John Doe,john.doe@example.com,08012345678,JSS 2,001,2010-01-01,Male");
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        private void ExportCandidateTemplateExcel(string filePath)
        {
            // EPPlus needs its static LicenseContext set before an ExcelPackage is created, so it
            // is set again on every export.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Candidate Template");
                
                // Headers
                worksheet.Cells[1, 1].Value = "RegistrationNumber";
                // Cells are indexed from 1, so row 1 holds the headers and row 2 the sample.
                worksheet.Cells[1, 2].Value = "FullName";
                worksheet.Cells[1, 3].Value = "Email";
                worksheet.Cells[1, 4].Value = "PhoneNumber";
                worksheet.Cells[1, 5].Value = "ClassName";
                worksheet.Cells[1, 6].Value = "SeatNumber";
                worksheet.Cells[1, 7].Value = "DateOfBirth";
                worksheet.Cells[1, 8].Value = "Gender";
                
                // Sample row
                worksheet.Cells[2, 1].Value = "REG001";
                worksheet.Cells[2, 2].Value = "John Doe";
                worksheet.Cells[2, 3].Value = "john.doe@example.com";
                worksheet.Cells[2, 4].Value = "08012345678";
                worksheet.Cells[2, 5].Value = "JSS 2";
                worksheet.Cells[2, 6].Value = "001";
                worksheet.Cells[2, 7].Value = "2010-01-01";
                worksheet.Cells[2, 8].Value = "Male";
                
                // Format headers
                worksheet.Cells[1, 1, 1, 8].Style.Font.Bold = true;
                // The range covers row 1, columns 1 to 8, which is exactly the header row.
                worksheet.Cells[1, 1, 1, 8].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[1, 1, 1, 8].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                
                // Auto-fit columns
                worksheet.Cells.AutoFitColumns();
                
                package.SaveAs(new FileInfo(filePath));
            }
        }

        private void ExportTestTemplateCSV(string filePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Title,Description,DurationMinutes,QuestionCount,StartDate,EndDate,IsPublished");
            // CSV fields are plain text, so the sample values include no quoting and must not
            // contain commas.
            sb.AppendLine("Sample Test,This is a sample test description,60,50,2025-12-01,2025-12-31,False");
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        private void ExportTestTemplateExcel(string filePath)
        {
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Test Template");
                
                // Headers
                worksheet.Cells[1, 1].Value = "Title";
                worksheet.Cells[1, 2].Value = "Description";
                worksheet.Cells[1, 3].Value = "DurationMinutes";
                worksheet.Cells[1, 4].Value = "QuestionCount";
                worksheet.Cells[1, 5].Value = "StartDate";
                worksheet.Cells[1, 6].Value = "EndDate";
                worksheet.Cells[1, 7].Value = "IsPublished";
                
                // Sample row
                worksheet.Cells[2, 1].Value = "Sample Test";
                worksheet.Cells[2, 2].Value = "This is a sample test description";
                // In the Excel version numbers and the bool are stored as typed cell values, while
                // the dates stay text, unlike the all-text CSV.
                worksheet.Cells[2, 3].Value = 60;
                worksheet.Cells[2, 4].Value = 50;
                worksheet.Cells[2, 5].Value = "2025-12-01";
                worksheet.Cells[2, 6].Value = "2025-12-31";
                worksheet.Cells[2, 7].Value = false;
                
                // Format headers
                worksheet.Cells[1, 1, 1, 7].Style.Font.Bold = true;
                // Here the header range spans 7 columns to match the test template's column count.
                worksheet.Cells[1, 1, 1, 7].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[1, 1, 1, 7].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                
                // Auto-fit columns
                worksheet.Cells.AutoFitColumns();
                
                package.SaveAs(new FileInfo(filePath));
            }
        }

        #endregion
    }
}
