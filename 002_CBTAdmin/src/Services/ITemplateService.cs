using System.Text.Json;
using CBT.Shared.Models;
using Microsoft.Extensions.Logging;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for managing template files
    /// </summary>
    public interface ITemplateService
    {
        /// <summary>
        /// Exports candidate template file
        /// </summary>
        /// <returns>Path where the file was saved</returns>
        Task<string> ExportCandidateTemplateAsync();
        
        /// <summary>
        /// Exports test template file
        /// </summary>
        /// <returns>Path where the file was saved</returns>
        Task<string> ExportTestTemplateAsync();
    }
}
