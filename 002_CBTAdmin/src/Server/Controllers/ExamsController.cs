/*
 * Serves the HTTP side of exam taking under api/exams: listing exams, fetching questions, reading
 * a student's sessions and corrections, starting a session, saving answers, finishing, and
 * recording screen violations. Every action except the violation report hands its work to
 * IExamService and maps the result. A null result becomes 404. An InvalidOperationException
 * becomes 400 where the action catches it. Any other exception is logged and becomes 500.
 * Violation reports skip the service and are written to disk under the application folder.
 */
using CBT.Admin.Server.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CBT.Admin.Server.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// route below starts with api/exams.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ExamsController : ControllerBase
    {
        private readonly IExamService _examService;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger<ExamsController> _logger;

        public ExamsController(IExamService examService, IUnitOfWork unitOfWork, ILogger<ExamsController> logger)
        {
            _examService = examService;
            _unitOfWork = unitOfWork;
            _logger = logger;
        }

        /// <summary>
        /// Both query filters pass straight to the service and may be null. Exams with a
        /// QuestionCount of 0 are dropped afterwards, so they never reach the client even when the
        /// service lists them.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<ExamDto>>> GetExams([FromQuery] string? className = null, [FromQuery] int? userId = null)
        {
            try
            {
                var exams = await _examService.GetAllExamsAsync(className, userId);
                // Filter to only include exams with questions
                var examsWithQuestions = exams.Where(e => e.QuestionCount > 0).ToList();
                return Ok(examsWithQuestions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting exams");
                return StatusCode(500, "An error occurred while retrieving exams");
            }
        }

        /// <summary>
        /// The exam is loaded first so an unknown id gives 404 before any question query runs. The
        /// exam's own flags decide shuffling, and the request has no say in it.
        /// </summary>
        [HttpGet("{examId}/questions")]
        public async Task<ActionResult<IEnumerable<QuestionDto>>> GetExamQuestions(int examId)
        {
            try
            {
                var exam = await _examService.GetExamByIdAsync(examId);
                if (exam == null)
                {
                    return NotFound("Exam not found");
                }
                var questions = await _examService.GetExamQuestionsAsync(examId, exam.ShuffleQuestions);
                
                if (exam.ShuffleOptions)
                {
                    // Each option gets a random sort key, so each call can return a different
                    // order. For example, options A, B and C with keys 900, 12 and 450 come back
                    // as B, C, A.
                    var rnd = new Random();
                    foreach (var q in questions)
                    {
                        q.Options = q.Options.OrderBy(x => rnd.Next()).ToList();
                    }
                }

                return Ok(questions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting exam questions");
                return StatusCode(500, "An error occurred while retrieving exam questions");
            }
        }

        // Get sessions filtered by user via query parameter
        [HttpGet("sessions")]
        public async Task<ActionResult<IEnumerable<ExamSessionStateDto>>> GetSessions([FromQuery] int studentId)
        {
            try
            {
                // A missing studentId binds as 0, so this rejects absent and non-positive ids
                // before the service is called.
                if (studentId <= 0)
                {
                    return BadRequest("Student ID is required");
                }
                var sessions = await _examService.GetStudentSessionsAsync(studentId);

                return Ok(sessions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving exam sessions");
                return StatusCode(500, "An error occurred while retrieving exam sessions");
            }
        }

        /// <summary>
        /// The checks run in order: a bad sessionId gives 400 before the header is read, and a
        /// missing user gives 401 before the service is called.
        /// </summary>
        [HttpGet("sessions/{sessionId}/corrections")]
        public async Task<ActionResult<ExamCorrectionsDto>> GetExamCorrections(int sessionId)
        {
            if (sessionId <= 0)
            {
                return BadRequest("Invalid session id.");
            }

            int userId = 0;
            if (Request.Headers.TryGetValue("X-User-Id", out var headerValue))
            {
                // TryParse leaves userId at 0 when the header is not a number, so a header of
                // "abc" is handled like a missing one and ends in 401.
                int.TryParse(headerValue.ToString(), out userId);
            }

            if (userId == 0)
            {
                return Unauthorized("User context is required to fetch corrections.");
            }

            try
            {
                // The service gets both the session id and the caller's id. An
                // InvalidOperationException it throws becomes a 400 carrying its message and is
                // not logged.
                var corrections = await _examService.GetExamCorrectionsAsync(sessionId, userId);
                if (corrections == null)
                {
                    return NotFound("Exam corrections not found.");
                }

                return Ok(corrections);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving corrections for session {SessionId}", sessionId);
                return StatusCode(500, "An error occurred while retrieving exam corrections.");
            }
        }

        [HttpPost("start")]
        public async Task<ActionResult<ExamSessionStateDto>> StartExam([FromBody] StartExamRequest request)
        {
            try
            {
                // A nonzero UserId in the body wins, and the X-User-Id header is read only when
                // the body leaves it at 0. For example, body 0 with header 17 uses 17, and body 5
                // with header 17 uses 5.
                int userId = request.UserId;
                if (userId == 0 && Request.Headers.TryGetValue("X-User-Id", out var uidValues))
                {
                    int.TryParse(uidValues.ToString(), out userId);
                }

                if (userId == 0)
                {
                    return BadRequest("User ID is required");
                }

                // Get client IP and machine name from request
                var clientIp = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
                // The X-Machine-Name header is used only when non-empty. A missing header yields
                // an empty string and falls back to Unknown, like a missing remote IP.
                var machineName = Request.Headers["X-Machine-Name"].ToString() is { Length: > 0 } headerMachineName ? headerMachineName : "Unknown";

                var session = await _examService.StartExamSessionAsync(request.ExamId, userId, clientIp, machineName);
                return Ok(session);
            }
            catch (InvalidOperationException ex)
            {
                // The log shows the body's UserId, which is 0 when the id came from the header.
                _logger.LogWarning(ex, "Exam start denied for user {UserId} on exam {ExamId}", request.UserId, request.ExamId);
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting exam");
                return StatusCode(500, "An error occurred while starting the exam");
            }
        }

        /// <summary>
        /// The service's bool is returned with 200 in both cases, so false is not an error status.
        /// Only exceptions give 500.
        /// </summary>
        [HttpPost("submit-answer")]
        public async Task<ActionResult<bool>> SubmitAnswer([FromBody] SubmitAnswerRequest request)
        {
            try
            {
                var result = await _examService.SubmitAnswerAsync(request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error submitting answer");
                return StatusCode(500, "An error occurred while submitting the answer");
            }
        }

        [HttpPost("finish")]
        public async Task<ActionResult<ExamResultDto>> FinishExam([FromBody] FinishExamRequest request)
        {
            try
            {
                var result = await _examService.FinishExamAsync(request.SessionId);
                if (result == null)
                {
                    return NotFound("Exam session not found");
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finishing exam");
                return StatusCode(500, "An error occurred while finishing the exam");
            }
        }

        /// <summary>
        /// Runs synchronously without the service. A null body is answered with 400 before any file
        /// work.
        /// </summary>
        [HttpPost("report-violation")]
        public IActionResult ReportViolation([FromBody] ScreenViolationReportDto? report)
        {
            if (report == null)
            {
                return BadRequest("Invalid report payload");
            }

            try
            {
                // A timestamp left at its default is replaced by the current UTC time, so the
                // folder and file names still reflect when the report arrived.
                var timestampUtc = report.TimestampUtc == default ? DateTime.UtcNow : report.TimestampUtc;
                // Reports go into one folder per UTC day, named year-month-day, under
                // logs/screen-violations in the application base directory.
                var directoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "screen-violations", timestampUtc.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(directoryPath);

                if (!string.IsNullOrWhiteSpace(report.ScreenshotBase64))
                {
                    // The name joins the session id with the time of day to the millisecond. A
                    // second report for the same session in the same millisecond gets the same
                    // name, and WriteAllBytes replaces the earlier file.
                    var fileName = $"violation_{report.ExamSessionId}_{timestampUtc:HHmmssfff}.png";
                    var filePath = Path.Combine(directoryPath, fileName);
                    // Text that is not valid Base64 throws FormatException here, which the first
                    // catch turns into 400 before anything is written.
                    var imageBytes = Convert.FromBase64String(report.ScreenshotBase64);
                    System.IO.File.WriteAllBytes(filePath, imageBytes);
                    _logger.LogWarning(
                        "Screen violation reported. SessionId={SessionId}, ExamId={ExamId}, UserId={UserId}, DeviceId={DeviceId}, Path={Path}",
                        report.ExamSessionId,
                        report.ExamId,
                        report.UserId,
                        report.DeviceId,
                        filePath);
                }
                else
                {
                    _logger.LogWarning(
                        "Screen violation reported without screenshot. SessionId={SessionId}, ExamId={ExamId}, UserId={UserId}, DeviceId={DeviceId}",
                        report.ExamSessionId,
                        report.ExamId,
                        report.UserId,
                        report.DeviceId);
                }

                return Ok();
            }
            catch (FormatException ex)
            {
                _logger.LogError(ex, "Invalid screenshot payload for session {SessionId}", report.ExamSessionId);
                return BadRequest("Invalid screenshot format");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving violation report");
                return StatusCode(500, "An error occurred while recording the violation");
            }
        }
    }

    /// <summary>
    /// UserId may be left at 0 so that StartExam reads the X-User-Id header instead.
    /// </summary>
    public class StartExamRequest
    {
        public int ExamId { get; set; }
        public int UserId { get; set; }
    }

    public class FinishExamRequest
    {
        public int SessionId { get; set; }
    }
}
