namespace DiscImageStudio.ViewModels;

/// <summary>
/// One notification in ToastHost. Close raises Closed once; ToastHost plays the exit animation and
/// the shell then removes the item.
/// </summary>
public sealed class ToastItem
{
    private bool _closed;

    public ToastItem(string title, string message, ToastKind kind)
    {
        Title = title;
        Message = message;
        Kind = kind;
    }

    public string Title { get; }
    public string Message { get; }
    public ToastKind Kind { get; }

    public event EventHandler? Closed;

    /// <summary>A second call, e.g. the timer after the user's click, does nothing.</summary>
    public void Close()
    {
        if (_closed)
            return;
        _closed = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
