/*
 * Serves exams to candidates and runs their sessions: it lists exams open to a candidate, starts
 * or resumes a session, fixes that session's question and option order, records answers, finishes
 * the session with a score, and builds a per-question corrections view. Every read and write goes
 * through one injected unit of work, and staged changes are written only when SaveChangesAsync is
 * called. StartExamSessionAsync must run before SubmitAnswerAsync and FinishExamAsync, because it
 * creates the session and its ExamSessionQuestion rows. Those rows are the shared record of which
 * questions a session got and in what order, and resume, scoring and corrections all read them.
 */
using CBT.Data.UnitOfWork;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CBT.Admin.Server.Services
{
    /// <summary>
    /// Implements IExamService and keeps no state of its own between calls apart from the two
    /// injected dependencies.
    /// </summary>
    public class ExamService : IExamService
    {
        /// <summary>
        /// Every repository used below is reached through this unit of work. Add, Update and Remove
        /// only stage changes, so each write path ends with its own SaveChangesAsync.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger<ExamService> _logger;

        public ExamService(IUnitOfWork unitOfWork, ILogger<ExamService> logger)
        {
            _unitOfWork = unitOfWork;
            _logger = logger;
        }

        /// <summary>
        /// Builds the exam list for a candidate page. Inactive exams, exams outside their schedule
        /// window, exams outside the candidate's class, and exams whose mode is not one of three
        /// are dropped. When userId is given, exams whose latest session has ended are also
        /// dropped, and accreditation and resume data are filled in. Without userId, CanResume
        /// stays false and IsAccredited stays false.
        /// </summary>
        public async Task<IEnumerable<ExamDto>> GetAllExamsAsync(string? className = null, int? userId = null)
        {
            // Only the IsActive filter runs in the repository query; the schedule, class and mode
            // filters below run in memory on the returned list.
            var exams = await _unitOfWork.Exams.FindAsync(e => e.IsActive);

            // Filter for active exams with schedule check
            var now = DateTime.Now;
            var examList = exams
                .Where(exam =>
                {
                    // Schedule dates are converted to local time because they are compared with
                    // DateTime.Now rather than UtcNow.
                    var start = NormalizeToLocal(exam.ScheduleStartDate);
                    var end = NormalizeToLocal(exam.ScheduleEndDate);
                    // A missing start or end leaves that side of the window open, so an exam with
                    // neither date is always in schedule.
                    return (!start.HasValue || start.Value <= now) && (!end.HasValue || end.Value >= now);
                })
                .ToList();

            // Filter by class name if provided
            if (!string.IsNullOrWhiteSpace(className))
            {
                // The candidate's class and each allowed class go through the same normalisation,
                // so that spacing, punctuation and case do not prevent a match.
                var normalizedClass = NormalizeClassName(className);
                examList = examList
                    .Where(exam =>
                    {
                        if (string.IsNullOrWhiteSpace(exam.AllowedClasses))
                        {
                            return true; // No restriction, allow all
                        }

                        // For example, "JSS 1A, jss-1b" splits into two entries that normalise to
                        // "JSS1A" and "JSS1B"; entries that normalise to empty are dropped.
                        var allowedClasses = exam.AllowedClasses
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(NormalizeClassName)
                            .Where(c => !string.IsNullOrEmpty(c))
                            .ToList();

                        // A list with only separators or symbols, such as ",,", ends up empty and
                        // is treated the same as having no restriction.
                        return allowedClasses.Count == 0 || allowedClasses.Contains(normalizedClass);
                    })
                    .ToList();
            }

            // Only show Standard, Practice and Simulation exams
            examList = examList
                .Where(exam => exam.ExamMode == ExamMode.Standard
                              || exam.ExamMode == ExamMode.Practice
                              || exam.ExamMode == ExamMode.Simulation)
                .ToList();

            // ----------------------------------------------------------------
            // Accreditation lookup: get all accredited exam IDs for this user
            // ----------------------------------------------------------------
            Dictionary<int, ExamCandidateAccreditation>? accreditationLookup = null;
            // Accreditations are keyed by ExamId. ToDictionary throws if the student has two
            // accreditation rows for the same exam, so this relies on at most one row per exam and
            // student.
            if (userId.HasValue)
            {
                var accreditations = await _unitOfWork.ExamCandidateAccreditations
                    .FindAsync(a => a.StudentId == userId.Value);
                accreditationLookup = accreditations.ToDictionary(a => a.ExamId, a => a);
            }

            // Populate QuestionCount for each exam by counting related questions
            foreach (var exam in examList)
            {
                // Runs one question query per listed exam. QuestionsToDisplay counts only when it
                // is between 1 and the real count: with 50 questions, 20 gives 20, while 0 or 60
                // gives 50.
                var questionCount = (await _unitOfWork.Questions.FindAsync(q => q.ExamId == exam.Id)).Count();
                var effectiveCount = exam.QuestionsToDisplay > 0 && exam.QuestionsToDisplay <= questionCount
                    ? exam.QuestionsToDisplay
                    : questionCount;

                // The count is written onto the exam entity so that the DTO mapping below can copy
                // it from there.
                exam.QuestionCount = effectiveCount;
            }

            // Get user's exam sessions
            Dictionary<int, ExamSession>? inProgressSessionByExam = null;
            Dictionary<int, ExamSession>? mostRecentSessionByExam = null;
            if (userId.HasValue)
            {
                var userSessions = await _unitOfWork.ExamSessions
                    .FindAsync(s => s.StudentId == userId.Value);

                // If several in-progress sessions exist for one exam, the one with the latest
                // StartTime is used for resume.
                inProgressSessionByExam = userSessions
                    .Where(s => s.Status == ExamSessionStatus.InProgress)
                    .GroupBy(s => s.ExamId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.StartTime).First());

                // The newest session of each exam, whatever its status; it decides whether the
                // exam is still listed.
                mostRecentSessionByExam = userSessions
                    .GroupBy(s => s.ExamId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.StartTime).First());
            }

            // Map to DTOs with CanResume flag
            var examDtos = new List<ExamDto>();
            foreach (var exam in examList)
            {
                // An exam is hidden once its newest session is no longer InProgress, for example
                // after it is submitted. Exams never started and exams with a session still in
                // progress stay in the list.
                if (mostRecentSessionByExam != null
                    && mostRecentSessionByExam.TryGetValue(exam.Id, out var latestSession)
                    && latestSession.Status != ExamSessionStatus.InProgress)
                {
                    _logger.LogInformation(
                        "[ExamService] Excluding exam {ExamId} for student because latest session is {Status}",
                        exam.Id,
                        latestSession.Status);
                    continue;
                }

                var isAccredited = false;
                // IsAccredited is reported only for exams that require accreditation; for other
                // exams it stays false even if an accreditation row exists.
                if (exam.RequiresAccreditation
                    && accreditationLookup != null
                    && accreditationLookup.TryGetValue(exam.Id, out var acc))
                {
                    isAccredited = acc.IsAccredited;
                }

                var examDto = new ExamDto()
                {
                    Id = exam.Id,
                    Title = exam.Title,
                    Description = exam.Description,
                    DurationMinutes = exam.DurationMinutes,
                    PassingScore = exam.PassingScore,
                    TotalMarks = exam.TotalMarks,
                    QuestionCount = exam.QuestionCount,
                    ShuffleQuestions = exam.ShuffleQuestions,
                    ShuffleOptions = exam.ShuffleOptions,
                    ShowResultsAfterSubmission = exam.ShowResults,
                    AllowCandidateCorrections = exam.AllowCandidateCorrections,
                    AllowedClasses = exam.AllowedClasses,
                    ScheduleStartDate = exam.ScheduleStartDate,
                    ScheduleEndDate = exam.ScheduleEndDate,
                    CanResume = false,
                    RemainingSeconds = 0,
                    RequiresAccreditation = exam.RequiresAccreditation,
                    IsAccredited = isAccredited
                };

                // An in-progress session makes the exam resumable and sets the time left on it.
                if (inProgressSessionByExam != null && inProgressSessionByExam.TryGetValue(exam.Id, out var userSession))
                {
                    examDto.CanResume = true;

                    // Calculate remaining time for the resume
                    var durationSpan = TimeSpan.FromMinutes(exam.DurationMinutes);
                    // StartTime is stored as UTC by StartExamSessionAsync, so it is compared with
                    // UtcNow. A StartTime in the future counts as zero elapsed time. Example: a
                    // 60-minute exam started 45 minutes ago leaves 15 minutes, which is 900
                    // seconds.
                    var elapsedSpan = DateTime.UtcNow - userSession.StartTime;
                    if (elapsedSpan < TimeSpan.Zero) elapsedSpan = TimeSpan.Zero;
                    var remainingSpan = durationSpan - elapsedSpan;
                    
                    // If the session has ended, no time remaining
                    if (userSession.EndTime.HasValue)
                        remainingSpan = TimeSpan.Zero;
                    
                    // Once the duration has passed, the remaining time stops at zero instead of
                    // going negative, but CanResume stays true.
                    if (remainingSpan < TimeSpan.Zero) remainingSpan = TimeSpan.Zero;
                    // Rounds to the nearest whole second; 899.6 seconds becomes 900.
                    examDto.RemainingSeconds = (int)Math.Max(0, Math.Round(remainingSpan.TotalSeconds));
                }

                _logger.LogInformation("[ExamService] Exam {ExamId} ({Title}) resume status: CanResume={CanResume}, RemainingSeconds={RemainingSeconds}", 
                    examDto.Id, 
                    examDto.Title, 
                    examDto.CanResume, 
                    examDto.RemainingSeconds);

                examDtos.Add(examDto);
            }

            return examDtos;
        }

        /// <summary>
        /// A UTC value is converted to local time, and an Unspecified value is re-labelled as Local
        /// without shifting its clock time. A Local value is returned unchanged.
        /// </summary>
        private static DateTime? NormalizeToLocal(DateTime? value)
        {
            if (!value.HasValue) return null;

            var dateTime = value.Value;
            return dateTime.Kind switch
            {
                DateTimeKind.Utc => dateTime.ToLocalTime(),
                DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Local),
                _ => dateTime
            };
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them invariantly, so " jss 1-a " becomes
        /// "JSS1A". Null or whitespace becomes the empty string.
        /// </summary>
        private static string NormalizeClassName(string? className)
        {
            if (string.IsNullOrWhiteSpace(className))
            {
                return string.Empty;
            }

            return new string(className.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Returns a single exam without user context, so CanResume, RemainingSeconds and
        /// IsAccredited stay at their defaults. QuestionCount uses the same QuestionsToDisplay rule
        /// as the exam list.
        /// </summary>
        public async Task<ExamDto?> GetExamByIdAsync(int examId)
        {
            var exam = await _unitOfWork.Exams.GetByIdAsync(examId);
            if (exam == null) return null;

            // Get the actual question count from the database
            var actualQuestionCount = (await _unitOfWork.Questions.FindAsync(q => q.ExamId == examId)).Count();

            // Use QuestionsToDisplay if specified and valid, otherwise use total count
            var effectiveCount = exam.QuestionsToDisplay > 0 && exam.QuestionsToDisplay <= actualQuestionCount 
                ? exam.QuestionsToDisplay 
                : actualQuestionCount;

            return new ExamDto()
            {
                Id = exam.Id,
                Title = exam.Title,
                Description = exam.Description,
                DurationMinutes = exam.DurationMinutes,
                PassingScore = exam.PassingScore,
                TotalMarks = exam.TotalMarks,
                QuestionCount = effectiveCount,
                ShuffleQuestions = exam.ShuffleQuestions,
                ShuffleOptions = exam.ShuffleOptions,
                ShowResultsAfterSubmission = exam.ShowResults,
                AllowCandidateCorrections = exam.AllowCandidateCorrections,
                AllowedClasses = exam.AllowedClasses,
                ScheduleStartDate = exam.ScheduleStartDate,
                ScheduleEndDate = exam.ScheduleEndDate,
                CanResume = false,
                RemainingSeconds = 0,
                RequiresAccreditation = exam.RequiresAccreditation,
                IsAccredited = false // Not known without user context
            };
        }

        /// <summary>
        /// The id is read after SaveChangesAsync, because the database assigns it during the save.
        /// </summary>
        public async Task<int> CreateExamAsync(Exam exam)
        {
            await _unitOfWork.Exams.AddAsync(exam);
            await _unitOfWork.SaveChangesAsync();
            return exam.Id;
        }

        /// <summary>
        /// Returns false when the save reports no affected rows, for example when nothing on the
        /// entity changed.
        /// </summary>
        public async Task<bool> UpdateExamAsync(Exam exam)
        {
            _unitOfWork.Exams.Update(exam);
            int affected = await _unitOfWork.SaveChangesAsync();
            return affected > 0;
        }

        /// <summary>
        /// Returns false both for an unknown id and when the save affects no rows.
        /// </summary>
        public async Task<bool> DeleteExamAsync(int examId)
        {
            var exam = await _unitOfWork.Exams.GetByIdAsync(examId);
            if (exam == null) return false;

            _unitOfWork.Exams.Remove(exam);
            int affected = await _unitOfWork.SaveChangesAsync();
            return affected > 0;
        }

        /// <summary>
        /// Loads the questions, then runs one options query per question. Options are sorted by
        /// their stored OrderIndex and questions by theirs. With shuffle set, the sorted list is
        /// reordered randomly on every call and nothing is persisted.
        /// </summary>
        public async Task<IEnumerable<QuestionDto>> GetExamQuestionsAsync(int examId, bool shuffle = false)
        {
            // Get questions for this exam
            var questions = (await _unitOfWork.Questions.FindAsync(q => q.ExamId == examId)).ToList();

            // Build response with options
            var questionDtos = new List<QuestionDto>();
            foreach (var question in questions)
            {
                var options = (await _unitOfWork.QuestionOptions.FindAsync(o => o.QuestionId == question.Id))
                    .Select(o => new OptionDto
                    {
                        Id = o.Id,
                        OptionText = o.OptionText,
                        OrderIndex = o.OrderIndex
                    })
                    .OrderBy(o => o.OrderIndex)
                    .ToList();

                questionDtos.Add(new QuestionDto
                {
                    Id = question.Id,
                    QuestionText = question.QuestionText,
                    Type = question.Type,
                    Marks = question.Marks,
                    OrderIndex = question.OrderIndex,
                    ImageUrl = question.ImageUrl,
                    Options = options
                });
            }

            // Order non-randomized questions by persisted order index first
            questionDtos = questionDtos.OrderBy(q => q.OrderIndex).ToList();

            // Ordering by a fresh Guid per item gives a different random order on each call.
            if (shuffle)
                questionDtos = questionDtos.OrderBy(x => Guid.NewGuid()).ToList();

            return questionDtos;
        }

        /// <summary>
        /// Starts or resumes a candidate's session. The order is: check accreditation, refuse a
        /// finished exam, pick the candidate's device, create or update the session, then fix or
        /// reload the question assignment. The device chosen is the candidate's active device whose
        /// machine name matches the request, or else the one seen most recently. The returned state
        /// carries the session's questions in assignment order, saved answers and remaining
        /// seconds.
        /// </summary>
        public async Task<ExamSessionStateDto> StartExamSessionAsync(int examId, int studentId, string? clientIp, string? machineName)
        {
            var exam = await _unitOfWork.Exams.GetByIdAsync(examId);
            // An unknown exam id raises a plain Exception, not InvalidOperationException.
            if (exam == null) throw new Exception("Exam not found");

            // Check accreditation if required
            if (exam.RequiresAccreditation)
            {
                // A missing accreditation row and one with IsAccredited false are both refused.
                var accreditation = await _unitOfWork.ExamCandidateAccreditations.FirstOrDefaultAsync(a => a.ExamId == examId && a.StudentId == studentId);
                if (accreditation == null || !accreditation.IsAccredited)
                {
                    _logger.LogWarning("Student {StudentId} attempted to start exam {ExamId} without accreditation", studentId, examId);
                    throw new InvalidOperationException("This exam requires accreditation. Please see an administrator to complete accreditation before starting the exam.");
                }
            }

            // Check if there's an active session or one that was completed
            var existingSessions = await _unitOfWork.ExamSessions.FindAsync(s => s.ExamId == examId && s.StudentId == studentId);
            // Only the newest session by StartTime decides whether a retake is blocked.
            var latestSession = existingSessions.OrderByDescending(s => s.StartTime).FirstOrDefault();

            // Prevent retaking exam if the latest session is already completed (not in progress)
            if (latestSession != null && latestSession.Status != ExamSessionStatus.InProgress)
            {
                // Reached when the newest session has any status other than InProgress; the exam
                // cannot be started again.
                _logger.LogInformation("Student {StudentId} attempted to restart completed exam {ExamId}. Latest session status: {Status}", studentId, examId, latestSession.Status);
                throw new InvalidOperationException("This exam has already been completed and cannot be retaken.");
            }

            // The device the candidate sits at (registered under their user id), so per-device commands find the session
            var device = (await _unitOfWork.Devices.FindAsync(d => d.UserId == studentId && d.IsActive))
                .OrderByDescending(d => d.MachineName == machineName)
                .ThenByDescending(d => d.LastSeen)
                .FirstOrDefault();

            // Find active (in-progress) session for resuming
            var session = existingSessions.FirstOrDefault(s => s.Status == ExamSessionStatus.InProgress);
            // With no in-progress session, a new one is created. TotalMarks is copied from the
            // exam, so later changes to the exam do not change this session's total.
            if (session == null)
            {
                session = new ExamSession()
                {
                    ExamId = examId,
                    StudentId = studentId,
                    StartTime = DateTime.UtcNow,
                    Status = ExamSessionStatus.InProgress,
                    ClientIpAddress = clientIp,
                    ClientMachineName = machineName,
                    DeviceId = device?.Id,
                    TotalMarks = exam.TotalMarks
                };
                await _unitOfWork.ExamSessions.AddAsync(session);
                // Saved straight away so that session.Id holds the database-assigned key before
                // the assignment rows below refer to it.
                await _unitOfWork.SaveChangesAsync();
                _logger.LogInformation("Exam session {SessionId} started for student {StudentId}", session.Id, studentId);
            }
            else
            {
                // Update session info if resuming
                session.ClientIpAddress = clientIp;
                // On resume, the connection details are overwritten with the current request's
                // values.
                session.ClientMachineName = machineName;
                // If no active device is found now, the session keeps the device recorded earlier.
                session.DeviceId = device?.Id ?? session.DeviceId;
                _unitOfWork.ExamSessions.Update(session);
                await _unitOfWork.SaveChangesAsync();
            }
            // Assignment rows fix which questions this session got and in what order, so a resume
            // shows the same paper.
            var sessionAssignments = (await _unitOfWork.ExamSessionQuestions.FindAsync(q => q.ExamSessionId == session.Id))
                .OrderBy(q => q.OrderIndex)
                .ToList();

            List<QuestionDto> selectedQuestions;
            // No rows yet means a first start: questions are picked and ordered once and then
            // stored. Later calls take the else branch and rebuild from the stored rows.
            if (!sessionAssignments.Any())
            {
                selectedQuestions = await BuildSessionQuestionsAsync(exam, session);

                // Each row stores its position and the option ids in display order as JSON, for
                // example "[12,9,15]". A question without options stores null.
                var assignmentEntities = selectedQuestions
                    .Select((question, index) => new ExamSessionQuestion
                    {
                        ExamSessionId = session.Id,
                        QuestionId = question.Id,
                        OrderIndex = index,
                        OptionOrderJson = question.Options != null && question.Options.Count > 0
                            ? System.Text.Json.JsonSerializer.Serialize(question.Options.Select(o => o.Id).ToList())
                            : null
                    })
                    .ToList();

                // An exam with no questions writes nothing, so the next start tries to build the
                // assignment again.
                if (assignmentEntities.Count > 0)
                {
                    await _unitOfWork.ExamSessionQuestions.AddRangeAsync(assignmentEntities);
                    await _unitOfWork.SaveChangesAsync();
                    sessionAssignments = assignmentEntities;
                }
            }
            else
            {
                // On resume, the stored rows are turned back into question DTOs in their stored
                // question and option order.
                selectedQuestions = await BuildQuestionsFromAssignmentsAsync(exam, sessionAssignments);
            }

            // The ids come from the assignment rows, not from the rebuilt DTOs.
            var orderedQuestionIds = sessionAssignments
                .OrderBy(q => q.OrderIndex)
                .Select(q => q.QuestionId)
                .ToList();

            // Only answers for questions in this session's assignment are returned to the client.
            var answers = (await _unitOfWork.Answers.FindAsync(a => a.ExamSessionId == session.Id))
                .Where(a => orderedQuestionIds.Contains(a.QuestionId))
                .ToList();

            // Remaining time uses the same clamping as the exam list: a future StartTime counts as
            // zero elapsed, and expired time reports 0 seconds.
            var durationSpan = TimeSpan.FromMinutes(exam.DurationMinutes);
            var elapsedSpan = DateTime.UtcNow - session.StartTime;
            if (elapsedSpan < TimeSpan.Zero) elapsedSpan = TimeSpan.Zero;
            var remainingSpan = durationSpan - elapsedSpan;
            if (remainingSpan < TimeSpan.Zero) remainingSpan = TimeSpan.Zero;
            var remainingSeconds = (int)Math.Round(remainingSpan.TotalSeconds);

            return new ExamSessionStateDto
            {
                SessionId = session.Id,
                ExamId = examId,
                StudentId = studentId,
                StartTimeUtc = session.StartTime,
                DurationMinutes = exam.DurationMinutes,
                RemainingSeconds = remainingSeconds,
                SelectedQuestionIds = orderedQuestionIds,
                Questions = selectedQuestions,
                Answers = answers.Select(a => new AnswerStateDto
                {
                    QuestionId = a.QuestionId,
                    SelectedOptionId = a.SelectedOptionId,
                    TextAnswer = a.TextAnswer
                }).ToList()
            };
        }

        /// <summary>
        /// Picks and orders the questions for a new session. When the exam shows only a subset, the
        /// candidate gets a different subset from other sessions. Option order is set per question,
        /// and both questions and options are numbered from 1 so that the client can display them.
        /// </summary>
        private async Task<List<QuestionDto>> BuildSessionQuestionsAsync(Exam exam, ExamSession session)
        {
            // Questions are loaded unshuffled, so the only reordering is the session-keyed
            // ordering below.
            var baseQuestions = (await GetExamQuestionsAsync(exam.Id)).ToList();
            // Uses the same rule as the exam list: 20 of 50 stays 20, while 0 or 60 becomes all
            // 50.
            var questionsToDisplay = exam.QuestionsToDisplay > 0 && exam.QuestionsToDisplay <= baseQuestions.Count
                ? exam.QuestionsToDisplay
                : baseQuestions.Count;

            // Questions are shuffled when ShuffleQuestions is set or when only a subset is taken;
            // otherwise the stored order is kept. HashCode.Combine is seeded per process, so this
            // order can differ between processes. That does not matter here, because it is
            // computed once and then stored in the assignment rows.
            IEnumerable<QuestionDto> orderedQuestions = exam.ShuffleQuestions || questionsToDisplay < baseQuestions.Count
                ? baseQuestions.OrderBy(q => HashCode.Combine(session.Id, q.Id, exam.Id))
                : baseQuestions.OrderBy(q => q.OrderIndex);

            // Take after ordering means the subset is the first N questions of the shuffled order.
            var selectedQuestions = orderedQuestions.Take(questionsToDisplay).ToList();

            foreach (var question in selectedQuestions)
            {
                // Questions without options, such as fill-in-the-blank, have nothing to reorder.
                if (question.Options == null || question.Options.Count == 0)
                {
                    continue;
                }

                // Shuffled options are keyed on session and question, so two questions in one
                // session are not shuffled in step.
                if (exam.ShuffleOptions)
                {
                    question.Options = question.Options
                        .OrderBy(o => HashCode.Combine(session.Id, question.Id, o.Id))
                        .ToList();
                }
                else
                {
                    question.Options = question.Options.OrderBy(o => o.OrderIndex).ToList();
                }
            }

            // Positions are rewritten as 1, 2, 3… in display order, replacing the stored
            // OrderIndex values on these DTOs.
            for (var i = 0; i < selectedQuestions.Count; i++)
            {
                selectedQuestions[i].OrderIndex = i + 1;
                if (selectedQuestions[i].Options != null && selectedQuestions[i].Options.Count > 0)
                {
                    for (var j = 0; j < selectedQuestions[i].Options.Count; j++)
                    {
                        selectedQuestions[i].Options[j].OrderIndex = j + 1;
                    }
                }
            }

            return selectedQuestions;
        }

        /// <summary>
        /// Rebuilds a session's questions from its stored assignment rows. The question order
        /// follows the rows' OrderIndex, and the option order follows each row's stored id list
        /// where it can be read. Questions that no longer exist are logged and skipped.
        /// </summary>
        private async Task<List<QuestionDto>> BuildQuestionsFromAssignmentsAsync(Exam exam, List<ExamSessionQuestion> assignments)
        {
            var assignmentsOrdered = assignments.OrderBy(a => a.OrderIndex).ToList();
            // The exam's current questions, keyed by id, so that each assignment row can find its
            // question.
            var questionsLookup = (await GetExamQuestionsAsync(exam.Id))
                .ToDictionary(q => q.Id);

            var result = new List<QuestionDto>();
            foreach (var assignment in assignmentsOrdered)
            {
                // A row whose question has been removed from the exam is skipped, and the
                // remaining questions close the gap when they are renumbered.
                if (!questionsLookup.TryGetValue(assignment.QuestionId, out var baseQuestion))
                {
                    _logger.LogWarning("Question {QuestionId} not found when rebuilding session {SessionId}", assignment.QuestionId, assignment.ExamSessionId);
                    continue;
                }

                // Fresh DTOs are built for the result instead of returning the lookup entries
                // themselves.
                var questionClone = new QuestionDto
                {
                    Id = baseQuestion.Id,
                    QuestionText = baseQuestion.QuestionText,
                    Type = baseQuestion.Type,
                    Marks = baseQuestion.Marks,
                    ImageUrl = baseQuestion.ImageUrl,
                    Options = baseQuestion.Options.Select(o => new OptionDto
                    {
                        Id = o.Id,
                        OptionText = o.OptionText,
                        OrderIndex = o.OrderIndex
                    }).ToList()
                };

                // The stored option order is used only when there is both JSON and at least one
                // option; otherwise the stored OrderIndex is used.
                if (!string.IsNullOrWhiteSpace(assignment.OptionOrderJson) && questionClone.Options.Count > 0)
                {
                    try
                    {
                        // An empty or null list after reading falls through, and the options keep
                        // their stored order.
                        var optionOrder = System.Text.Json.JsonSerializer.Deserialize<List<int>>(assignment.OptionOrderJson);
                        if (optionOrder != null && optionOrder.Count > 0)
                        {
                            questionClone.Options = questionClone.Options
                                .OrderBy(o =>
                                {
                                    // Options whose id is not in the stored list, such as options
                                    // added after the session started, sort after all listed ones.
                                    var index = optionOrder.IndexOf(o.Id);
                                    return index >= 0 ? index : int.MaxValue;
                                })
                                .Select((option, index) =>
                                {
                                    option.OrderIndex = index + 1;
                                    return option;
                                })
                                .ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        // JSON that cannot be read is logged, and the question falls back to
                        // stored option order instead of failing the whole resume.
                        _logger.LogError(ex, "Failed to parse option order for ExamSessionQuestion {AssignmentId}", assignment.Id);
                        questionClone.Options = questionClone.Options
                            .OrderBy(o => o.OrderIndex)
                            .Select((option, index) =>
                            {
                                option.OrderIndex = index + 1;
                                return option;
                            })
                            .ToList();
                    }
                }
                else
                {
                    // Options are numbered from 1 in stored order, the same as the fallback above.
                    questionClone.Options = questionClone.Options
                        .OrderBy(o => o.OrderIndex)
                        .Select((option, index) =>
                        {
                            option.OrderIndex = index + 1;
                            return option;
                        })
                        .ToList();
                }

                // The question number comes from its position in the result, so a skipped question
                // leaves no gap.
                questionClone.OrderIndex = result.Count + 1;
                result.Add(questionClone);
            }

            return result;
        }

        /// <summary>
        /// Records or replaces one answer and scores it at once. Returns false without saving when
        /// the session is not in progress, the question belongs to another exam, or the exam's
        /// duration has run out since StartTime.
        /// </summary>
        public async Task<bool> SubmitAnswerAsync(SubmitAnswerRequest request)
        {
            var session = await _unitOfWork.ExamSessions.GetByIdAsync(request.ExamSessionId);
            if (session == null || session.Status != ExamSessionStatus.InProgress) return false;

            var question = await _unitOfWork.Questions.GetByIdAsync(request.QuestionId);
            if (question == null || question.ExamId != session.ExamId) return false;

            var exam = await _unitOfWork.Exams.GetByIdAsync(session.ExamId);
            // No grace period: with a 30-minute exam, an answer sent 30 minutes and 1 second after
            // StartTime is refused.
            if (exam == null || DateTime.UtcNow - session.StartTime > TimeSpan.FromMinutes(exam.DurationMinutes)) return false;

            // Check if answer already exists
            var existingAnswer = await _unitOfWork.Answers
                .FirstOrDefaultAsync(a => a.ExamSessionId == request.ExamSessionId && a.QuestionId == request.QuestionId);

            // Defaults to incorrect with zero marks. Text-only answers and missing options keep
            // these values; text answers get no marks here.
            bool isCorrect = false;
            int marksObtained = 0;

            if (request.SelectedOptionId.HasValue)
            {
                var selectedOption = await _unitOfWork.QuestionOptions.GetByIdAsync(request.SelectedOptionId.Value);
                // An option from a different question is stored as sent but scores nothing.
                if (selectedOption != null && selectedOption.QuestionId == question.Id)
                {
                    isCorrect = selectedOption.IsCorrect;
                    // Marking is all or nothing: a correct option earns the question's full Marks.
                    marksObtained = isCorrect ? question.Marks : 0;
                }
            }

            // Re-answering updates the existing row instead of adding one, which keeps at most one
            // answer per question in a session.
            if (existingAnswer != null)
            {
                existingAnswer.SelectedOptionId = request.SelectedOptionId;
                existingAnswer.TextAnswer = request.TextAnswer;
                existingAnswer.IsCorrect = isCorrect;
                existingAnswer.MarksObtained = marksObtained;
                existingAnswer.AnsweredAt = DateTime.UtcNow;
                _unitOfWork.Answers.Update(existingAnswer);
            }
            else
            {
                var answer = new Answer()
                {
                    ExamSessionId = request.ExamSessionId,
                    QuestionId = request.QuestionId,
                    SelectedOptionId = request.SelectedOptionId,
                    TextAnswer = request.TextAnswer,
                    IsCorrect = isCorrect,
                    MarksObtained = marksObtained
                };
                await _unitOfWork.Answers.AddAsync(answer);
            }

            // A single save covers both the insert and the update path.
            await _unitOfWork.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Closes a session and reports its result. Returns null for an unknown session or exam.
        /// The score is recomputed from the stored answers on every call. Only a session still in
        /// progress is stamped and graded, so calling this again keeps the first EndTime, Score and
        /// IsPassed.
        /// </summary>
        public async Task<ExamResultDto?> FinishExamAsync(int sessionId)
        {
            var session = await _unitOfWork.ExamSessions.GetByIdAsync(sessionId);
            if (session == null) return null;

            var exam = await _unitOfWork.Exams.GetByIdAsync(session.ExamId);
            if (exam == null) return null;

            // Get all answers for this session
            var answers = (await _unitOfWork.Answers.FindAsync(a => a.ExamSessionId == sessionId)).ToList();

            // Calculate score
            int totalScore = answers.Sum(a => a.MarksObtained);
            // Counts answers whose chosen option was correct.
            int correctAnswers = answers.Count(a => a.IsCorrect);
            // TotalQuestions is the number of questions assigned to the session, so a subset exam
            // reports the subset size.
            int totalQuestions = (await _unitOfWork.ExamSessionQuestions.FindAsync(q => q.ExamSessionId == sessionId)).Count();

            // Update session (a session already submitted keeps its submission)
            if (session.Status == ExamSessionStatus.InProgress)
            {
                session.EndTime = DateTime.UtcNow;
                session.Status = ExamSessionStatus.Submitted;
                session.Score = totalScore;
                // Passing is inclusive: with PassingScore 40, a total of exactly 40 passes.
                session.IsPassed = totalScore >= exam.PassingScore;
                _unitOfWork.ExamSessions.Update(session);
                await _unitOfWork.SaveChangesAsync();
            }

            // The student may not exist, in which case the name and registration number stay null.
            var student = await _unitOfWork.Users.GetByIdAsync(session.StudentId);

            // Percentage uses the session's TotalMarks copied at start: 37 of 50 gives 74.0, and a
            // missing or zero total gives 0. For an unfinished session, the time figures use the
            // current UTC time.
            var result = new ExamResultDto()
            {
                SessionId = sessionId,
                ExamTitle = exam.Title,
                Score = totalScore,
                TotalMarks = session.TotalMarks ?? 0,
                Percentage = (session.TotalMarks ?? 0) > 0
                    ? (totalScore / (double)(session.TotalMarks ?? 0)) * 100
                    : 0,
                IsPassed = session.IsPassed,
                CorrectAnswers = correctAnswers,
                TotalQuestions = totalQuestions,
                TimeTaken = (session.EndTime ?? DateTime.UtcNow) - session.StartTime,
                SubmissionTimeUtc = session.EndTime ?? DateTime.UtcNow,
                StudentName = student?.FullName,
                StudentRegistrationNumber = student?.RegistrationNumber,
                AllowCandidateCorrections = exam.AllowCandidateCorrections
            };

            return result;
        }

        /// <summary>
        /// Returns raw session entities with status InProgress, including ones whose time has
        /// already run out.
        /// </summary>
        public async Task<IEnumerable<ExamSession>> GetActiveSessionsAsync()
        {
            return await _unitOfWork.ExamSessions.FindAsync(s => s.Status == ExamSessionStatus.InProgress);
        }

        /// <summary>
        /// Returns one summary per session of the student with remaining time only; the question,
        /// id and answer lists are left empty. Sessions whose exam no longer exists are skipped.
        /// </summary>
        public async Task<IEnumerable<ExamSessionStateDto>> GetStudentSessionsAsync(int studentId)
        {
            var sessions = await _unitOfWork.ExamSessions
                .FindAsync(s => s.StudentId == studentId);

            var result = new List<ExamSessionStateDto>();
            // Count() runs over the returned sequence here and again in the loop below.
            _logger.LogInformation("[ExamService] Found {Count} session(s) for student {StudentId}", sessions.Count(), studentId);
            
            foreach (var session in sessions)
            {
                // Loads each session's exam with its own query.
                var exam = await _unitOfWork.Exams.GetByIdAsync(session.ExamId);
                if (exam != null)
                {
                    var durationSpan = TimeSpan.FromMinutes(exam.DurationMinutes);
                    var elapsedSpan = DateTime.UtcNow - session.StartTime;
                    if (elapsedSpan < TimeSpan.Zero) elapsedSpan = TimeSpan.Zero;
                    var remainingSpan = durationSpan - elapsedSpan;

                    // If the exam session is not in progress, it is not resumable
                    if (session.EndTime.HasValue || session.Status != ExamSessionStatus.InProgress)
                    {
                        // Sessions that are ended or no longer in progress report zero seconds,
                        // whatever the clock says.
                        remainingSpan = TimeSpan.Zero;
                    }
                    
                    if (remainingSpan < TimeSpan.Zero) remainingSpan = TimeSpan.Zero;

                    _logger.LogInformation("[ExamService] Session {SessionId} for exam {ExamId}: Status={Status}, RemainingSeconds={RemainingSeconds}", 
                        session.Id, session.ExamId, session.Status, (int)Math.Max(0, Math.Round(remainingSpan.TotalSeconds)));

                    // The remaining seconds are rounded and then clamped at zero, the same as in
                    // the exam list.
                    result.Add(new ExamSessionStateDto
                    {
                        SessionId = session.Id,
                        ExamId = session.ExamId,
                        StudentId = studentId,
                        StartTimeUtc = session.StartTime,
                        DurationMinutes = exam.DurationMinutes,
                        RemainingSeconds = (int)Math.Max(0, Math.Round(remainingSpan.TotalSeconds)),
                        SelectedQuestionIds = new List<int>(),
                        Questions = new List<QuestionDto>(),
                        Answers = new List<AnswerStateDto>()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the corrections view for a finished or unfinished session. It returns null when
        /// the session is unknown, belongs to another student, or has no exam. It throws when the
        /// exam does not allow corrections. Each assigned question is listed with its options in
        /// session order, the candidate's choice and the correct answer. Answered questions outside
        /// the assignment are added afterwards.
        /// </summary>
        public async Task<ExamCorrectionsDto?> GetExamCorrectionsAsync(int sessionId, int studentId)
        {
            // Queries the EF context directly so that it can use Include and AsNoTracking; nothing
            // here is changed or saved.
            var context = _unitOfWork.Context;

            var session = await context.ExamSessions
                .AsNoTracking()
                .Include(s => s.Exam)
                .FirstOrDefaultAsync(s => s.Id == sessionId);

            // Checking the owner stops a student from loading another student's corrections by
            // session id.
            if (session == null || session.StudentId != studentId)
            {
                return null;
            }

            // If the Include did not load Exam, it is fetched by id.
            var exam = session.Exam ?? await context.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == session.ExamId);
            if (exam == null)
            {
                return null;
            }

            if (!exam.AllowCandidateCorrections)
            {
                throw new InvalidOperationException("Exam corrections are not available for this test.");
            }

            var student = await context.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == studentId);

            // Assignment rows give both the question list and each question's stored option order.
            var assignments = await context.ExamSessionQuestions
                .AsNoTracking()
                .Where(a => a.ExamSessionId == sessionId)
                .OrderBy(a => a.OrderIndex)
                .ToListAsync();

            // Questions and their options are loaded in one query for all assigned ids.
            var assignmentQuestionIds = assignments.Select(a => a.QuestionId).Distinct().ToList();

            var questions = await context.Questions
                .AsNoTracking()
                .Include(q => q.Options)
                .Where(q => assignmentQuestionIds.Contains(q.Id))
                .ToListAsync();

            var questionsLookup = questions.ToDictionary(q => q.Id);

            var answers = await context.Answers
                .AsNoTracking()
                .Where(a => a.ExamSessionId == sessionId)
                .ToListAsync();

            // Keyed by QuestionId. ToDictionary throws on a duplicate key, so this relies on at
            // most one answer per question, which SubmitAnswerAsync keeps.
            var answerLookup = answers.ToDictionary(a => a.QuestionId, a => a);

            var questionDtos = new List<ExamCorrectionQuestionDto>();

            foreach (var assignment in assignments)
            {
                // A question missing from the batch is retried on its own and cached; if it is
                // still missing, it is left out.
                if (!questionsLookup.TryGetValue(assignment.QuestionId, out var question))
                {
                    question = await context.Questions
                        .AsNoTracking()
                        .Include(q => q.Options)
                        .FirstOrDefaultAsync(q => q.Id == assignment.QuestionId);

                    if (question == null)
                    {
                        continue;
                    }

                    questionsLookup[question.Id] = question;
                }

                // An unanswered question leaves answer null, which yields no selection, zero marks
                // and IsAttempted false.
                answerLookup.TryGetValue(question.Id, out var answer);

                var options = BuildOptionDtos(question, assignment, answer);
                var candidateAnswer = GetCandidateAnswer(question, options, answer);
                var correctAnswer = GetCorrectAnswer(question, options);
                var marksObtained = answer?.MarksObtained ?? 0;
                // A row counts as attempted only if it holds an option or non-blank text.
                var isAttempted = answer != null && (answer.SelectedOptionId.HasValue || !string.IsNullOrWhiteSpace(answer.TextAnswer));
                // Marks come from the stored answer rather than being recomputed, so they match
                // what SubmitAnswerAsync awarded.
                var evaluation = EvaluateAnswer(question, marksObtained, options);

                questionDtos.Add(new ExamCorrectionQuestionDto
                {
                    QuestionId = question.Id,
                    QuestionText = question.QuestionText,
                    QuestionType = question.Type,
                    Marks = question.Marks,
                    MarksObtained = marksObtained,
                    IsAttempted = isAttempted,
                    IsCorrect = evaluation.IsCorrect,
                    IsPartiallyCorrect = evaluation.IsPartiallyCorrect,
                    CandidateAnswer = candidateAnswer,
                    CorrectAnswer = correctAnswer,
                    Options = options
                });
            }

            // Add any answered questions that were not part of the session's question assignments
            var existingQuestionIds = questionDtos.Select(q => q.QuestionId).ToHashSet();
            // Answers for questions not in the assignment are still shown, and IsAttempted is
            // always true for them.
            foreach (var answer in answers)
            {
                if (!existingQuestionIds.Contains(answer.QuestionId))
                {
                    Question? question;
                    if (questionsLookup.ContainsKey(answer.QuestionId))
                    {
                        question = questionsLookup[answer.QuestionId];
                    }
                    else
                    {
                        question = await context.Questions
                            .AsNoTracking()
                            .Include(q => q.Options)
                            .FirstOrDefaultAsync(q => q.Id == answer.QuestionId);
                    }

                    if (question != null)
                    {
                        // Without an assignment row, the options use their stored OrderIndex.
                        var options = BuildOptionDtos(question, null, answer);
                        var candidateAnswer = GetCandidateAnswer(question, options, answer);
                        var correctAnswer = GetCorrectAnswer(question, options);
                        var marksObtained = answer.MarksObtained;
                        var evaluation = EvaluateAnswer(question, marksObtained, options);

                        questionDtos.Add(new ExamCorrectionQuestionDto
                        {
                            QuestionId = question.Id,
                            QuestionText = question.QuestionText,
                            QuestionType = question.Type,
                            Marks = question.Marks,
                            MarksObtained = marksObtained,
                            IsAttempted = true,
                            IsCorrect = evaluation.IsCorrect,
                            IsPartiallyCorrect = evaluation.IsPartiallyCorrect,
                            CandidateAnswer = candidateAnswer,
                            CorrectAnswer = correctAnswer,
                            Options = options
                        });
                    }
                }
            }

            // The total prefers the session's copied total, then the exam's total, then the sum of
            // the listed questions' marks when the total is zero or less.
            var totalMarks = session.TotalMarks ?? exam.TotalMarks;
            if (totalMarks <= 0)
            {
                totalMarks = questionDtos.Sum(q => q.Marks);
            }

            // The stored Score is used when present; otherwise the listed marks are summed.
            // Example: 37 of 50 gives 74, and 2 of 3 gives 66.67 after rounding to two places.
            var score = session.Score ?? questionDtos.Sum(q => q.MarksObtained);
            var percentage = totalMarks > 0 ? Math.Round((score * 100.0) / totalMarks, 2) : 0;

            // Questions are returned sorted by QuestionId, not in the order the candidate saw
            // them; each option's OrderIndex still reflects the session order.
            return new ExamCorrectionsDto
            {
                SessionId = session.Id,
                ExamId = exam.Id,
                ExamTitle = exam.Title,
                CandidateName = student?.FullName ?? string.Empty,
                RegistrationNumber = student?.RegistrationNumber ?? string.Empty,
                Score = score,
                TotalMarks = totalMarks,
                Percentage = percentage,
                IsPassed = session.IsPassed,
                Questions = questionDtos.OrderBy(q => q.QuestionId).ToList()
            };
        }

        /// <summary>
        /// Orders a question's options by the session's stored order, numbers them from 1, and
        /// marks which one the answer selected and which ones are correct.
        /// </summary>
        private static IReadOnlyList<ExamCorrectionOptionDto> BuildOptionDtos(Question question, ExamSessionQuestion? assignment, Answer? answer)
        {
            var options = question.Options
                .OrderBy(o => GetOptionOrder(assignment, o))
                .Select((option, index) => new ExamCorrectionOptionDto
                {
                    OptionId = option.Id,
                    Text = option.OptionText,
                    IsSelected = answer?.SelectedOptionId == option.Id,
                    IsCorrect = option.IsCorrect,
                    OrderIndex = index + 1
                })
                .ToList();

            return options;
        }

        /// <summary>
        /// Returns the sort key for one option: its 0-based position in the stored id list, or else
        /// its own OrderIndex. The fallback applies when there is no row, no JSON, an empty list,
        /// an id not in the list, or JSON that cannot be read. The JSON is read again for each
        /// option.
        /// </summary>
        private static int GetOptionOrder(ExamSessionQuestion? assignment, QuestionOption option)
        {
            if (assignment == null || string.IsNullOrWhiteSpace(assignment.OptionOrderJson))
            {
                return option.OrderIndex;
            }

            try
            {
                var ordering = System.Text.Json.JsonSerializer.Deserialize<List<int>>(assignment.OptionOrderJson);
                if (ordering == null || ordering.Count == 0)
                {
                    return option.OrderIndex;
                }

                // For the list [12,9,15], option 9 gets key 1 and option 15 gets key 2.
                var index = ordering.IndexOf(option.Id);
                return index >= 0 ? index : option.OrderIndex;
            }
            catch
            {
                return option.OrderIndex;
            }
        }

        /// <summary>
        /// Fill-in-the-blank is judged by marks: full marks is correct, and some but not all is
        /// partial. Option questions are judged by the selections: correct means every correct
        /// option is selected and no wrong option is.
        /// </summary>
        private static (bool IsCorrect, bool IsPartiallyCorrect) EvaluateAnswer(Question question, int marksObtained, IReadOnlyList<ExamCorrectionOptionDto> options)
        {
            if (question.Type == QuestionType.FillInTheBlank)
            {
                if (marksObtained >= question.Marks)
                {
                    return (true, false);
                }

                return marksObtained > 0 ? (false, true) : (false, false);
            }

            // Example: A and C are correct and only A is selected, so anySelectedCorrect is true
            // and allCorrectSelected is false, which gives partial. Selecting only a wrong option
            // gives neither correct nor partial.
            var anySelectedCorrect = options.Any(o => o.IsCorrect && o.IsSelected);
            var allCorrectSelected = options.Where(o => o.IsCorrect).All(o => o.IsSelected);
            var allIncorrectUnselected = options.Where(o => !o.IsCorrect).All(o => !o.IsSelected);

            var isCorrect = anySelectedCorrect && allCorrectSelected && allIncorrectUnselected;
            var isPartiallyCorrect = anySelectedCorrect && (!allCorrectSelected || !allIncorrectUnselected);

            return (isCorrect, isPartiallyCorrect);
        }

        /// <summary>
        /// For fill-in-the-blank, this returns the typed text, or null when it is blank. Otherwise
        /// it returns the text of the selected option, or null when nothing is selected.
        /// </summary>
        private static string? GetCandidateAnswer(Question question, IReadOnlyList<ExamCorrectionOptionDto> options, Answer? answer)
        {
            if (question.Type == QuestionType.FillInTheBlank)
            {
                return string.IsNullOrWhiteSpace(answer?.TextAnswer) ? null : answer.TextAnswer;
            }

            return options.FirstOrDefault(o => o.IsSelected)?.Text;
        }

        /// <summary>
        /// Fill-in-the-blank has no stored correct text, so null is returned. For option questions,
        /// the text of the correct options is returned.
        /// </summary>
        private static string? GetCorrectAnswer(Question question, IReadOnlyList<ExamCorrectionOptionDto> options)
        {
            if (question.Type == QuestionType.FillInTheBlank)
            {
                return null;
            }

            var correctOptions = options.Where(o => o.IsCorrect).Select(o => o.Text).ToList();
            // No correct option gives null, one gives its text, and several are joined, so correct
            // options "A" and "C" become "A, C".
            return correctOptions.Count switch
            {
                0 => null,
                1 => correctOptions[0],
                _ => string.Join(", ", correctOptions)
            };
        }
    }
}
