/*
 * Implements the exam service interface with fixed in-memory results and no storage. List queries
 * return empty lists, a lookup by id returns a sample exam, and every write reports success
 * without changing anything. StartExamSessionAsync builds its session from GetExamQuestionsAsync,
 * so the two sample questions defined there are what a started session carries. Finishing,
 * active-session and corrections calls return constants, and no state is kept between calls.
 */
using CBT.Admin.Server.Services;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Mock Exam Service that returns empty or sample data
    /// </summary>
    public class MockExamService : IExamService
    {
        /// <summary>
        /// Both filters are ignored, so every call yields an empty sequence regardless of class or
        /// user.
        /// </summary>
        public Task<IEnumerable<ExamDto>> GetAllExamsAsync(string? className = null, int? userId = null)
        {
            return Task.FromResult<IEnumerable<ExamDto>>(new List<ExamDto>());
        }

        /// <summary>
        /// Any examId, even one never created, gets a non-null exam that echoes the id back with
        /// the fixed sample values.
        /// </summary>
        public Task<ExamDto?> GetExamByIdAsync(int examId)
        {
            // Return a default exam object
            return Task.FromResult<ExamDto?>(new ExamDto 
            { 
                Id = examId, 
                Title = "Sample Exam", 
                DurationMinutes = 60,
                PassingScore = 70,
                TotalMarks = 100,
                QuestionCount = 5,
                RequiresAccreditation = false,
                IsAccredited = true
            });
        }

        /// <summary>
        /// Always reports 1 as the new exam id, whatever the input, and stores nothing.
        /// </summary>
        public Task<int> CreateExamAsync(Exam exam)
        {
            return Task.FromResult(1);
        }

        /// <summary>
        /// Reports success for any exam without checking that it exists.
        /// </summary>
        public Task<bool> UpdateExamAsync(Exam exam)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reports success for any id, so callers cannot tell a missing exam from a deleted one.
        /// </summary>
        public Task<bool> DeleteExamAsync(int examId)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The shuffle flag and examId are ignored; the same two questions come back in OrderIndex
        /// order 1, 2.
        /// </summary>
        public Task<IEnumerable<QuestionDto>> GetExamQuestionsAsync(int examId, bool shuffle = false)
        {
            // Return mock questions so exam can be taken
            var questions = new List<QuestionDto>
            {
                new QuestionDto 
                { 
                    Id = 1, 
                    QuestionText = "What is a variable?", 
                    Type = QuestionType.MultipleChoice,
                    Marks = 10,
                    OrderIndex = 1
                },
                new QuestionDto 
                { 
                    Id = 2, 
                    QuestionText = "Which is a programming language?", 
                    Type = QuestionType.MultipleChoice,
                    Marks = 10,
                    OrderIndex = 2
                }
            };
            return Task.FromResult<IEnumerable<QuestionDto>>(questions);
        }

        public async Task<ExamSessionStateDto> StartExamSessionAsync(int examId, int studentId, string? clientIp, string? machineName)
        {
            // Passing true here has no effect because the question source ignores shuffling.
            var questions = (await GetExamQuestionsAsync(examId, true)).ToList();
            
            // Limit to a reasonable number of questions (10) instead of ALL of them
            var sessionQuestions = questions.Take(10).ToList();
            
            // With two questions, Take(10) keeps both, so SelectedQuestionIds is [1, 2]. SessionId
            // is always 1, clientIp and machineName are unused, and RemainingSeconds 3600 equals
            // the 60 minutes times 60.
            var state = new ExamSessionStateDto 
            { 
                SessionId = 1,
                ExamId = examId,
                StudentId = studentId,
                StartTimeUtc = DateTime.UtcNow,
                DurationMinutes = 60,
                RemainingSeconds = 3600,
                SelectedQuestionIds = sessionQuestions.Select(q => q.Id).ToList(),
                Questions = sessionQuestions
            };
            return state;
        }

        public Task<bool> SubmitAnswerAsync(SubmitAnswerRequest request)
        {
            return Task.FromResult(true);
        }

        public Task<ExamResultDto?> FinishExamAsync(int sessionId)
        {
            // The sessionId is echoed back; Score 85 of TotalMarks 100 gives Percentage 85.0 and a
            // pass.
            return Task.FromResult<ExamResultDto?>(new ExamResultDto
            {
                SessionId = sessionId,
                ExamTitle = "Sample Exam",
                Score = 85,
                TotalMarks = 100,
                Percentage = 85.0,
                IsPassed = true,
                CorrectAnswers = 8,
                TotalQuestions = 10,
                TimeTaken = TimeSpan.FromMinutes(45)
            });
        }

        public Task<IEnumerable<ExamSession>> GetActiveSessionsAsync()
        {
            // Always two in-progress sessions, ids 1 and 2, each with matching exam and student
            // ids.
            return Task.FromResult<IEnumerable<ExamSession>>(new List<ExamSession>
            {
                new ExamSession { Id = 1, ExamId = 1, StudentId = 1, Status = ExamSessionStatus.InProgress },
                new ExamSession { Id = 2, ExamId = 2, StudentId = 2, Status = ExamSessionStatus.InProgress }
            });
        }

        public Task<IEnumerable<ExamSessionStateDto>> GetStudentSessionsAsync(int studentId)
        {
            return Task.FromResult<IEnumerable<ExamSessionStateDto>>(new List<ExamSessionStateDto>());
        }

        public Task<ExamCorrectionsDto?> GetExamCorrectionsAsync(int sessionId, int studentId)
        {
            // Null is returned for every session and student.
            return Task.FromResult<ExamCorrectionsDto?>(null);
        }
    }
}
