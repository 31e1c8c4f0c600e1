using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Splash screen window with loading animations and progress indicator.
    /// </summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Ticks on the UI thread. It stops only when initialization is complete and the bar is at
        /// 100, or when the fade-out finishes.
        /// </summary>
        private readonly DispatcherTimer _progressTimer;
        /// <summary>
        /// This is the target value; the bar trails it by 2 points per 50 ms tick, so going from 0
        /// to 100 takes 50 ticks, about 2.5 s.
        /// </summary>
        private double _currentProgress;
        private bool _isInitializationComplete;
        private string _errorMessage = string.Empty;
        private string _errorDetails = string.Empty;
        private bool _showDetailsExpanded;

        /// <summary>
        /// Event raised when user requests to retry initialization.
        /// </summary>
        public event EventHandler? RetryRequested;

        /// <summary>
        /// Event raised when user requests to exit the application.
        /// </summary>
        public event EventHandler? ExitRequested;

        /// <summary>
        /// Initializes a new instance of the SplashWindow class.
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
            
            // Set version text
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                VersionTextBlock.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
            }

            // Initialize window opacity
            Opacity = 0;
            
            // Start fade-in animation
            Loaded += SplashWindow_Loaded;
            
            // Initialize progress timer for smooth progress updates
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            // Started in the constructor, so the bar can trail the target even before the window
            // is loaded.
            _progressTimer.Tick += ProgressTimer_Tick;
            _progressTimer.Start();
        }

        /// <summary>
        /// Called when window is loaded - starts animations.
        /// </summary>
        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Fade in
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
            // Opacity was set to 0 before loading, so the window is not shown at full strength
            // before this fade starts.
            BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Timer tick to smoothly animate progress bar.
        /// </summary>
        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            // Smoothly animate progress bar towards current progress value
            if (ProgressBar.Value < _currentProgress)
            {
                // Clamped to the target so the bar never overshoots: a value of 97 with a target
                // of 98 gives 98. A lower target never moves the bar back.
                ProgressBar.Value = Math.Min(ProgressBar.Value + 2, _currentProgress);
                ProgressTextBlock.Text = $"{Math.Round(ProgressBar.Value)}%";
            }
            else if (_isInitializationComplete && ProgressBar.Value >= 100)
            {
                // Stop timer when initialization is complete and progress is at 100%
                _progressTimer.Stop();
            }
        }

        /// <summary>
        /// Updates the progress bar and status message from a background thread.
        /// </summary>
        /// <param name="progress">Progress percentage (0-100).</param>
        /// <param name="statusMessage">Optional status message to display.</param>
        public void UpdateProgress(double progress, string? statusMessage = null)
        {
            // Clamped to 0..100. The field is written on the caller's thread and read by the timer
            // on the UI thread. A null or whitespace status keeps the current message.
            _currentProgress = Math.Max(0, Math.Min(100, progress));
            
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                // Invoke blocks the caller until the text is set. Called from the UI thread, it
                // runs inline.
                Dispatcher.Invoke(() =>
                {
                    StatusMessageTextBlock.Text = statusMessage;
                });
            }
        }

        /// <summary>
        /// Sets the status message from a background thread.
        /// </summary>
        /// <param name="message">Status message to display.</param>
        public void SetStatusMessage(string message)
        {
            Dispatcher.Invoke(() =>
            {
                StatusMessageTextBlock.Text = message;
            });
        }

        /// <summary>
        /// Shows an error state with message and retry option.
        /// </summary>
        /// <param name="message">Error message to display.</param>
        /// <param name="details">Optional detailed error information.</param>
        /// <param name="retryAttempt">Current retry attempt number (0 if not retrying).</param>
        /// <param name="maxRetries">Maximum number of retries configured.</param>
        public void ShowError(string message, string? details = null, int retryAttempt = 0, int maxRetries = 3)
        {
            _errorMessage = message;
            _errorDetails = details ?? string.Empty;

            Dispatcher.Invoke(() =>
            {
                NormalUI.Visibility = Visibility.Collapsed;
                ErrorUI.Visibility = Visibility.Visible;
                ErrorMessageTextBlock.Text = message;

                // Whitespace-only details count as none. The details panel is hidden and the
                // toggle is reset, so the next click expands it. When details are present, the
                // previous expanded state is kept.
                if (!string.IsNullOrWhiteSpace(details))
                {
                    ErrorDetailsTextBlock.Text = details;
                    ShowDetailsButton.Visibility = Visibility.Visible;
                }
                else
                {
                    ShowDetailsButton.Visibility = Visibility.Collapsed;
                    ErrorDetailsBorder.Visibility = Visibility.Collapsed;
                    _showDetailsExpanded = false;
                }

                // Show retry counter if retrying
                if (retryAttempt > 0)
                {
                    // For example, an attempt of 2 with a maximum of 3 reads "Retry attempt 2 of
                    // 3". An attempt of 0 or less hides the counter.
                    RetryCounterTextBlock.Text = $"Retry attempt {retryAttempt} of {maxRetries}";
                    RetryCounterTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    RetryCounterTextBlock.Visibility = Visibility.Collapsed;
                }

                // Stop animations when showing error
                StopAnimations();
            });
        }

        /// <summary>
        /// Hides error state and shows normal UI.
        /// </summary>
        public void HideError()
        {
            // Resets the details panel and the retry counter, then restarts the storyboards that
            // ShowError stopped.
            Dispatcher.Invoke(() =>
            {
                ErrorUI.Visibility = Visibility.Collapsed;
                NormalUI.Visibility = Visibility.Visible;
                ErrorDetailsBorder.Visibility = Visibility.Collapsed;
                _showDetailsExpanded = false;
                RetryCounterTextBlock.Visibility = Visibility.Collapsed;

                // Restart animations
                StartAnimations();
            });
        }

        /// <summary>
        /// Updates retry attempt counter.
        /// </summary>
        /// <param name="attempt">Current retry attempt number.</param>
        /// <param name="maxRetries">Maximum number of retries configured.</param>
        public void UpdateRetryAttempt(int attempt, int maxRetries = 3)
        {
            Dispatcher.Invoke(() =>
            {
                if (attempt > 0)
                {
                    RetryCounterTextBlock.Text = $"Retry attempt {attempt} of {maxRetries}";
                    RetryCounterTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    RetryCounterTextBlock.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Starts all loading animations.
        /// </summary>
        private void StartAnimations()
        {
            try
            {
                // Start logo scale animation
                var logoAnimation = FindResource("LogoScaleAnimation") as Storyboard;
                // FindResource throws when a key is missing. The catch turns that into no
                // animation, and a failure on the logo skips the spinner too.
                logoAnimation?.Begin();

                // Start spinner animation
                var spinnerAnimation = FindResource("SpinnerAnimation") as Storyboard;
                spinnerAnimation?.Begin();
            }
            catch
            {
                // Animations might fail if window is closing
            }
        }

        /// <summary>
        /// Stops all loading animations.
        /// </summary>
        private void StopAnimations()
        {
            try
            {
                // Stop logo scale animation
                var logoAnimation = FindResource("LogoScaleAnimation") as Storyboard;
                logoAnimation?.Stop();

                // Stop spinner animation
                var spinnerAnimation = FindResource("SpinnerAnimation") as Storyboard;
                spinnerAnimation?.Stop();
            }
            catch
            {
                // Animations might fail if window is closing
            }
        }

        /// <summary>
        /// Handles retry button click.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // The normal UI is restored before handlers run, so a handler that calls ShowError
            // again is not undone afterwards.
            HideError();
            RetryRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles show details button click.
        /// </summary>
        private void ShowDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            _showDetailsExpanded = !_showDetailsExpanded;
            ErrorDetailsBorder.Visibility = _showDetailsExpanded ? Visibility.Visible : Visibility.Collapsed;
            ShowDetailsButton.Content = _showDetailsExpanded ? "Hide Details" : "Show Details";
        }

        /// <summary>
        /// Handles exit button click.
        /// </summary>
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // The window does not close itself; closing is left to the handlers.
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the splash screen with a fade-out animation.
        /// </summary>
        public async System.Threading.Tasks.Task CloseWithFadeOutAsync()
        {
            // Set before the final update so the timer stops once the bar reaches 100. The 500 ms
            // wait allows only 10 ticks, or 20 points, so a bar below 80 is still short of 100
            // when the fade begins.
            _isInitializationComplete = true;
            _currentProgress = 100;
            
            // Final progress update
            UpdateProgress(100, "Ready!");
            
            // Wait a moment to show 100%
            await System.Threading.Tasks.Task.Delay(500);
            
            // Fade out (await the fade itself, not only its dispatch)
            await await Dispatcher.InvokeAsync(async () =>
            {
                // The fade lasts 300 ms. The 350 ms wait below leaves a 50 ms margin for Completed
                // to close the window first.
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3));
                fadeOut.Completed += (s, e) =>
                {
                    // Stopped here so that no ticks run against a closed window.
                    _progressTimer.Stop();
                    Close();
                };
                BeginAnimation(OpacityProperty, fadeOut);
                
                // Wait for animation to complete
                await System.Threading.Tasks.Task.Delay(350);
                
                // Fallback close in case Completed has not closed the window yet.
                if (IsVisible)
                {
                    Close();
                }
            });
        }
    }
}
