/*
 * Declares exam storage and the session flow that ExamsController drives: listing, single lookup,
 * create, update, delete, questions, start, answer, finish, and session and correction queries.
 */
using CBT.Shared.DTOs;
using CBT.Shared.Models;

namespace CBT.Admin.Server.Services;

public interface IExamService
{
    Task<IEnumerable<ExamDto>> GetAllExamsAsync(string? className = null, int? userId = null);
    Task<ExamDto?> GetExamByIdAsync(int examId);
    Task<int> CreateExamAsync(Exam exam);
    Task<bool> UpdateExamAsync(Exam exam);
    Task<bool> DeleteExamAsync(int examId);
    /// <summary>
    /// Shuffle defaults to false. ExamsController passes the exam's ShuffleQuestions flag here and
    /// shuffles the options itself.
    /// </summary>
    Task<IEnumerable<QuestionDto>> GetExamQuestionsAsync(int examId, bool shuffle = false);
    Task<ExamSessionStateDto> StartExamSessionAsync(int examId, int studentId, string? clientIp, string? machineName);
    Task<bool> SubmitAnswerAsync(SubmitAnswerRequest request);
    Task<ExamResultDto?> FinishExamAsync(int sessionId);
    Task<IEnumerable<ExamSession>> GetActiveSessionsAsync();
    Task<IEnumerable<ExamSessionStateDto>> GetStudentSessionsAsync(int studentId);
    Task<ExamCorrectionsDto?> GetExamCorrectionsAsync(int sessionId, int studentId);
}
