// Stand-in for the MaterialDesignThemes package, which is not served here:
// the message queue a Snackbar shows, one message at a time, each for its duration.
namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue
{
    private readonly LinkedList<(object Content, TimeSpan Duration)> _messages = new();

    internal event Action? Enqueued;
    internal event Action? Cleared;

    /// <summary>
    /// This stub ignores actionContent, actionHandler and actionArgument; the MaterialDesignThemes
    /// queue shows an action button that calls the handler.
    /// </summary>
    public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan durationOverride)
    {
        lock (_messages)
        {
            if (!neverConsiderToBeDuplicate && _messages.Any(m => Equals(m.Content, content)))
                return;
            if (promote)
                _messages.AddFirst((content, durationOverride));
            else
                _messages.AddLast((content, durationOverride));
        }
        Enqueued?.Invoke();
    }

    public void Clear()
    {
        lock (_messages)
            _messages.Clear();
        Cleared?.Invoke();
    }

    internal bool TryDequeue(out (object Content, TimeSpan Duration) message)
    {
        lock (_messages)
        {
            message = _messages.First?.Value ?? default;
            if (_messages.Count == 0)
                return false;
            _messages.RemoveFirst();
            return true;
        }
    }
}
