/*
 * Tracks three pieces of drive state held by a Blu-ray session: exclusive access, disabled media
 * change notification and removal prevention. Acquire sets a flag for each one, and a flag clears
 * only when its release action succeeds. Release undoes them in reverse order, keeps going past
 * failures and rethrows the first failure at the end. Dispose releases anything not yet released,
 * then releases the write engine, then retries whatever is still pending, and it reports every
 * failure through the optional warning callback instead of throwing.
 */
using System.Runtime.ExceptionServices;

namespace DiscImageStudio.Burning;

/// <summary>
/// 蓝光会话的独占访问、介质变化通知抑制与弹出保护都是驱动器状态。
/// 释放写入引擎之后，仍未释放的状态会再重试一次；清理失败只上报，不从 Dispose 抛出。
/// </summary>
internal sealed class BluRaySessionCleanup : IDisposable
{
    private readonly Action _acquireExclusive;
    private readonly Action _disableMcn;
    private readonly Action _preventRemoval;
    private readonly Action _allowRemoval;
    private readonly Action _enableMcn;
    private readonly Action _releaseExclusive;
    private readonly Action _releaseWriteEngine;
    private readonly Action<string>? _reportCleanupWarning;
    /// <summary>
    /// These flags mean the state still needs releasing; ReleaseOne clears each one only after its
    /// release action returns.
    /// </summary>
    private bool _exclusive;
    private bool _mcnDisabled;
    private bool _removalPrevented;
    /// <summary>
    /// Set by every release pass and reset by Acquire; it tells Dispose whether the first release
    /// has already run.
    /// </summary>
    private bool _releaseAttempted;
    private bool _disposed;

    internal BluRaySessionCleanup(
        Action acquireExclusive,
        Action disableMcn,
        Action preventRemoval,
        Action allowRemoval,
        Action enableMcn,
        Action releaseExclusive,
        Action releaseWriteEngine,
        Action<string>? reportCleanupWarning = null)
    {
        _acquireExclusive = acquireExclusive
            ?? throw new ArgumentNullException(nameof(acquireExclusive));
        _disableMcn = disableMcn ?? throw new ArgumentNullException(nameof(disableMcn));
        _preventRemoval = preventRemoval
            ?? throw new ArgumentNullException(nameof(preventRemoval));
        _allowRemoval = allowRemoval ?? throw new ArgumentNullException(nameof(allowRemoval));
        _enableMcn = enableMcn ?? throw new ArgumentNullException(nameof(enableMcn));
        _releaseExclusive = releaseExclusive
            ?? throw new ArgumentNullException(nameof(releaseExclusive));
        _releaseWriteEngine = releaseWriteEngine
            ?? throw new ArgumentNullException(nameof(releaseWriteEngine));
        _reportCleanupWarning = reportCleanupWarning;
    }

    /// <summary>
    /// Acquire refuses to start while any flag is set, so a second acquisition can't be stacked on
    /// state that was never released.
    /// </summary>
    internal bool HasPendingLocks => _exclusive || _mcnDisabled || _removalPrevented;

    /// <summary>
    /// 依次获取刻录机独占访问、抑制介质变化通知并阻止弹出。任一步失败都会回滚已经
    /// 获得的状态，然后重新抛出最初的异常。
    /// </summary>
    internal void Acquire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (HasPendingLocks)
        {
            throw new InvalidOperationException("蓝光会话仍有未释放的刻录机访问权。");
        }
        _releaseAttempted = false;
        try
        {
            _acquireExclusive();
            _exclusive = true;
            _disableMcn();
            _mcnDisabled = true;
            // Set before the call, so if preventing removal throws, the rollback still calls the
            // allow-removal action.
            _removalPrevented = true;
            _preventRemoval();
        }
        catch
        {
            // The rollback touches only states whose flags are set, and a rollback failure is
            // swallowed so the caller sees the original acquisition error.
            try
            {
                Release();
            }
            catch
            {
                // 保留最初的命令失败；仍未释放的状态会在 Dispose 中重试。
            }
            throw;
        }
    }

    /// <summary>显式释放已获得的驱动器状态；已经释放的项不会再次调用。Dispose 之后不做任何事。</summary>
    internal void Release()
    {
        if (_disposed)
            return;
        // Once Release has run, Dispose skips its first pass and only retries the states still
        // pending.
        ReleaseCore(retry: false);
    }

    private void ReleaseCore(bool retry)
    {
        _releaseAttempted = true;
        Exception? first = null;
        // Runs in the reverse order of Acquire: removal protection, then notifications, then
        // exclusive access; every step is tried even if an earlier one failed.
        ReleaseOne(
            ref _removalPrevented,
            _allowRemoval,
            "解除盘片弹出保护",
            retry,
            ref first);
        ReleaseOne(
            ref _mcnDisabled,
            _enableMcn,
            "恢复介质变化通知",
            retry,
            ref first);
        ReleaseOne(
            ref _exclusive,
            _releaseExclusive,
            "释放刻录机独占访问",
            retry,
            ref first);
        if (first is not null)
        {
            // Rethrows the first failure with its original stack trace; any later failures were
            // only reported.
            ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    private void ReleaseOne(
        ref bool pending,
        Action release,
        string operation,
        bool retry,
        ref Exception? first)
    {
        if (!pending)
            return;
        try
        {
            release();
            // Cleared only on success, so a failed state stays pending for the retry in Dispose.
            pending = false;
        }
        catch (Exception ex)
        {
            first ??= ex;
            ReportFailure(operation, ex, retry);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first, so a Release called during or after disposal does nothing.
        _disposed = true;
        if (!_releaseAttempted)
        {
            try
            {
                ReleaseCore(retry: false);
            }
            catch
            {
                // 失败已上报；仍未释放的状态会在释放写入引擎之后重试。
            }
        }
        try
        {
            // The write engine is released between the two passes, and the states still pending
            // after it get one more attempt.
            _releaseWriteEngine();
        }
        catch (Exception ex)
        {
            ReportFailure("释放蓝光写入引擎", ex, retry: false);
        }
        if (HasPendingLocks)
        {
            try
            {
                // retry only changes the warning text, marking it as the second attempt.
                ReleaseCore(retry: true);
            }
            catch
            {
                // 重试失败已上报，不从 Dispose 抛出。
            }
        }
    }

    private void ReportFailure(string operation, Exception exception, bool retry)
    {
        try
        {
            _reportCleanupWarning?.Invoke(
                $"蓝光清理{(retry ? "重试" : string.Empty)}：{operation}失败（HRESULT 0x{exception.HResult:X8}）：{exception.Message}");
        }
        catch
        {
            // 日志是尽力上报，绝不能让清理路径二次崩溃。
        }
    }
}
