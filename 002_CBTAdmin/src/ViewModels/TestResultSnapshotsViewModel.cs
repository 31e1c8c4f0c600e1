/*
 * Loads the webcam snapshots recorded for the exam sessions of the candidates in a result summary,
 * and turns each one into a display item that pairs the snapshot with its candidate and a decoded
 * image. LoadAsync maps session ids to candidates, asks the unit of work for snapshots in those
 * sessions, then rebuilds the bound Snapshots collection on the UI dispatcher, newest first, and
 * updates HasSnapshots and the empty-state message. WebcamSnapshotItemViewModel reads its image
 * file once, when it is constructed, and exposes the candidate and snapshot fields as display
 * strings.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using System.Windows.Media.Imaging;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultSnapshotsViewModel : ObservableObject
    {
        private readonly TestResultSummaryViewModel _summary;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IToastService? _toastService;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _hasSnapshots;

        [ObservableProperty]
        private string? _emptyStateMessage = "No webcam snapshots available for this exam.";

        public TestResultSummaryViewModel Summary => _summary;
        public ObservableCollection<WebcamSnapshotItemViewModel> Snapshots { get; } = new();

        public TestResultSnapshotsViewModel(
            TestResultSummaryViewModel summary,
            IUnitOfWork unitOfWork,
            IToastService? toastService = null)
        {
            _summary = summary ?? throw new ArgumentNullException(nameof(summary));
            _unitOfWork = unitOfWork;
            _toastService = toastService;
        }

        public async Task LoadAsync()
        {
            // The constructor accepts a null unit of work, so that case is handled here with a
            // warning only, and all other state is left as it was.
            if (_unitOfWork == null)
            {
                _toastService?.ShowWarning("Database connection is not available.", 4);
                return;
            }

            // Several candidates can share one session id. Grouping keeps the first candidate per
            // session, so ToDictionary gets no duplicate keys and each snapshot maps to exactly
            // one candidate.
            var sessionIdMap = _summary.Candidates
                .GroupBy(c => c.ExamSessionId)
                .ToDictionary(g => g.Key, g => g.First());

            // With no candidates, no query runs and IsLoading is never raised.
            if (sessionIdMap.Count == 0)
            {
                EmptyStateMessage = "This exam does not have any recorded sessions yet.";
                HasSnapshots = false;
                return;
            }

            var sessionIds = sessionIdMap.Keys.ToList();

            try
            {
                IsLoading = true;
                var snapshots = await _unitOfWork.WebcamSnapshots
                    .FindAsync(s => sessionIds.Contains(s.ExamSessionId));

                var snapshotList = snapshots.ToList();
                
                // Snapshots is an ObservableCollection bound to the view, so it is changed on the
                // dispatcher thread. Invoke blocks until the work finishes, so the finally block
                // clears IsLoading only after the list is rebuilt.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Snapshots.Clear();

                    foreach (var snapshot in snapshotList.OrderByDescending(s => s.CapturedAt))
                    {
                        // Snapshots whose session has no mapped candidate are left out rather than
                        // shown without a candidate.
                        if (!sessionIdMap.TryGetValue(snapshot.ExamSessionId, out var candidate))
                        {
                            continue;
                        }

                        var itemViewModel = new WebcamSnapshotItemViewModel(snapshot, candidate);
                        Snapshots.Add(itemViewModel);
                    }

                    HasSnapshots = Snapshots.Count > 0;

                    if (!HasSnapshots)
                    {
                        EmptyStateMessage = "No webcam snapshots were captured for this exam.";
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures from the query or from building the items land here. The message and
                // flag are then set on whichever thread resumed the await.
                _toastService?.ShowError("Failed to load webcam snapshots: " + ex.Message, 5);
                EmptyStateMessage = "We couldn't load the snapshots for this exam.";
                HasSnapshots = false;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    public class WebcamSnapshotItemViewModel
    {
        public WebcamSnapshotItemViewModel(WebcamSnapshot snapshot, CandidateResultViewModel candidate)
        {
            Snapshot = snapshot;
            Candidate = candidate;
            ImageSource = LoadImage(snapshot.ImageUrl);
        }

        public WebcamSnapshot Snapshot { get; }
        public CandidateResultViewModel Candidate { get; }
        public BitmapImage? ImageSource { get; }

        public string CandidateName => Candidate.CandidateName;
        public string Registration => Candidate.RegistrationNumber;
        public string SeatNumber => Candidate.SeatNumberDisplay;
        /// <summary>
        /// Converts the capture time to local time and shows a two-digit day, abbreviated month,
        /// four-digit year and a 12-hour clock with an AM/PM marker.
        /// </summary>
        public string Timestamp => Snapshot.CapturedAt.ToLocalTime().ToString("dd MMM yyyy • hh:mm:ss tt");
        public int SequenceNumber => Snapshot.SequenceNumber;
        public string ImagePath => Snapshot.ImageUrl;

        private static BitmapImage? LoadImage(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                if (!File.Exists(path))
                {
                    return null;
                }

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze makes the bitmap immutable so other threads can use it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Any failure, such as a malformed path or an undecodable file, yields no image
                // instead of throwing, so one bad file does not abort the whole load.
                return null;
            }
        }
    }
}
