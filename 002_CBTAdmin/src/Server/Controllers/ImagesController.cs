using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace CBT.Admin.Server.Controllers
{
    /// <summary>
    /// Controller for serving images to client applications
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ImagesController : ControllerBase
    {
        private readonly ILogger<ImagesController> _logger;

        public ImagesController(ILogger<ImagesController> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serves a question image file
        /// </summary>
        /// <param name="path">The file path of the image</param>
        /// <returns>The image file with appropriate content type</returns>
        [HttpGet("questions")]
        public IActionResult GetQuestionImage([FromQuery] string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest("Image path is required");
                }

                // URL decode the path
                var decodedPath = Uri.UnescapeDataString(path);

                // Validate that the path is within the allowed image directory
                var allowedDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TelteDorCBT",
                    "QuestionImages");

                // Get the full path and ensure it's within the allowed directory
                var fullPath = Path.GetFullPath(decodedPath);
                // The trailing separator makes the prefix check match whole folder names, so a
                // sibling such as QuestionImages2 fails it.
                var allowedFullPath = Path.GetFullPath(allowedDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                // GetFullPath has already resolved ".." segments, so the check runs on the
                // resolved path. The comparison is ordinal and ignores case.
                if (!fullPath.StartsWith(allowedFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Attempted to access image outside allowed directory: {Path}", decodedPath);
                    return BadRequest("Invalid image path");
                }

                // Check if file exists
                if (!System.IO.File.Exists(fullPath))
                {
                    _logger.LogWarning("Question image not found: {Path}", fullPath);
                    return NotFound("Image not found");
                }

                // Determine content type based on file extension
                var extension = Path.GetExtension(fullPath).ToLowerInvariant();
                // An unknown extension is still served, as application/octet-stream, not rejected.
                var contentType = extension switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".webp" => "image/webp",
                    _ => "application/octet-stream"
                };

                // Read and return the file
                var fileBytes = System.IO.File.ReadAllBytes(fullPath);
                // The whole file is read into memory before it is returned.
                return File(fileBytes, contentType);
            }
            catch (Exception ex)
            {
                // Logs the path as received, before URL decoding.
                _logger.LogError(ex, "Error serving question image: {Path}", path);
                return StatusCode(500, "Error serving image");
            }
        }
    }
}
