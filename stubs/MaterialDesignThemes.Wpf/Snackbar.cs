// Stand-in for the MaterialDesignThemes package, which is not served here:
// shows each message of its MessageQueue on its own Background/Foreground for the message's duration, then the next.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class Snackbar : ContentControl
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnMessageQueueChanged(
            (SnackbarMessageQueue?)e.OldValue, (SnackbarMessageQueue?)e.NewValue)));

    private readonly DispatcherTimer _timer = new();

    static Snackbar()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        TemplateProperty.OverrideMetadata(typeof(Snackbar),
            new FrameworkPropertyMetadata(new ControlTemplate(typeof(Snackbar)) { VisualTree = border }));
        PaddingProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(new Thickness(16, 10, 16, 10)));
    }

    public Snackbar()
    {
        Visibility = Visibility.Collapsed;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            ShowNext();
        };
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    private void OnMessageQueueChanged(SnackbarMessageQueue? oldQueue, SnackbarMessageQueue? newQueue)
    {
        if (oldQueue != null)
        {
            oldQueue.Enqueued -= OnEnqueued;
            oldQueue.Cleared -= OnCleared;
        }
        if (newQueue != null)
        {
            newQueue.Enqueued += OnEnqueued;
            newQueue.Cleared += OnCleared;
        }
        OnCleared();
        OnEnqueued();
    }

    private void OnEnqueued() => Dispatcher.InvokeAsync(() =>
    {
        if (!_timer.IsEnabled)
            ShowNext();
    });

    private void OnCleared() => Dispatcher.InvokeAsync(() =>
    {
        _timer.Stop();
        Content = null;
        Visibility = Visibility.Collapsed;
    });

    /// <summary>
    /// Shows the message only by setting Visibility, with no slide animation or action button. The
    /// MaterialDesignThemes Snackbar animates its message in and out and can show an action button.
    /// </summary>
    private void ShowNext()
    {
        if (MessageQueue == null || !MessageQueue.TryDequeue(out var message))
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        Content = message.Content;
        Visibility = Visibility.Visible;
        _timer.Interval = message.Duration;
        _timer.Start();
    }
}
