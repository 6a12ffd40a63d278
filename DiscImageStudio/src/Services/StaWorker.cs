using System.Threading;
using System.Windows.Threading;

namespace DiscImageStudio.Services;

/// <summary>
/// Runs WPF drawing and imaging work off the UI thread: each call gets its own STA thread, as
/// DrawingVisual and RenderTargetBitmap require.
/// </summary>
public static class StaWorker
{
    /// <summary>An exception thrown by the work faults the returned task.</summary>
    public static Task<T> RunAsync<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Continuations run on their own context, never inline on the worker thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
            finally
            {
                // A visual created by the work gives the thread a dispatcher, which holds a
                // window handle until it is shut down.
                Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown();
            }
        })
        {
            IsBackground = true,
            Name = "StaWorker",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
