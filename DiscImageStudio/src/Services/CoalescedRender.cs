namespace DiscImageStudio.Services;

/// <summary>
/// One render at a time; requests made meanwhile are gathered into one more run, which reads
/// the latest inputs. Used from the UI thread only.
/// </summary>
internal sealed class CoalescedRender(Func<Task> render)
{
    private bool _running;
    private bool _pending;

    /// <summary>Set by the owner when a request has to wait, e.g. until its page is shown.</summary>
    public bool Stale { get; set; }

    public async Task RequestAsync()
    {
        if (_running)
        {
            _pending = true;
            return;
        }
        _running = true;
        try
        {
            do
            {
                _pending = false;
                await render();
            }
            while (_pending);
        }
        finally
        {
            _running = false;
        }
    }
}
