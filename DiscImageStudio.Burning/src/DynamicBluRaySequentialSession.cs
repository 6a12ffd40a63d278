/*
 * Drives a sequential Blu-ray write through raw MMC commands, using a late-bound recorder object
 * and a late-bound speed-format object. The constructor builds a command transport over the
 * recorder and hands the lock and unlock steps to a cleanup helper. Callers must Acquire first and
 * call ConfigureWrite once before Write. ReadMedia, Flush, CloseTrack and CloseDisc also require
 * acquisition. Release resets the flags so the session can be acquired again, while Dispose makes
 * Acquire and every guarded method throw.
 */
using System.Runtime.InteropServices.ComTypes;

namespace DiscImageStudio.Burning;

/// <summary>
/// Media and track snapshot returned by ReadMedia, filled in by the command layer.
/// </summary>
internal sealed record BluRaySequentialMediaInfo(
    int Profile,
    bool DiscIsBlank,
    int FormatStatus,
    bool TrackIsBlank,
    bool NextWritableAddressValid,
    uint TrackStartAddress,
    uint NextWritableAddress,
    uint FreeBlocks,
    uint TrackSize,
    uint MaximumBlocks,
    int TrackNumber);

internal sealed class DynamicBluRaySequentialSession : IBluRaySequentialSession
{
    private readonly dynamic _recorder;
    private readonly dynamic _speedFormat;
    private readonly BluRayMmcCommands _commands;
    private readonly IMmcCommandTransport _transport;
    private readonly Action<long, long>? _reportWriteProgress;
    private readonly Action<string>? _reportDiagnostics;
    private readonly BluRaySessionCleanup _cleanup;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange and Volatile.Read can be used on it;
    /// zero means no cancel has been requested.
    /// </summary>
    private int _cancelRequested;
    private bool _acquired;
    private bool _configured;
    private bool _disposed;

    internal DynamicBluRaySequentialSession(
        object recorder,
        object speedFormat,
        Action<long, long>? reportWriteProgress = null,
        Action<string>? reportCleanupWarning = null,
        Action<string>? reportDiagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(speedFormat);

        _recorder = recorder;
        _speedFormat = speedFormat;
        _reportWriteProgress = reportWriteProgress;
        _reportDiagnostics = reportDiagnostics;
        _transport = new ImapiMmcCommandTransport(recorder);
        _commands = new BluRayMmcCommands(_transport);

        // Lock and unlock steps are handed to the cleanup helper as callbacks so it can undo only
        // what succeeded. The write-engine release does nothing, so the recorder object is not
        // released here.
        _cleanup = new BluRaySessionCleanup(
            acquireExclusive: () => _recorder.AcquireExclusiveAccess(false, "Disc Image Studio"),
            disableMcn: () => _recorder.DisableMcn(),
            preventRemoval: () => _commands.PreventRemoval(true),
            allowRemoval: () => _commands.PreventRemoval(false),
            enableMcn: () => _recorder.EnableMcn(),
            releaseExclusive: () => _recorder.ReleaseExclusiveAccess(),
            releaseWriteEngine: () => { },
            reportCleanupWarning);
    }

    public void Acquire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Also rejects the call when an earlier acquire left locks that were never released, even
        // though _acquired is false.
        if (_acquired || _cleanup.HasPendingLocks)
        {
            throw new InvalidOperationException("蓝光会话已经取得刻录机访问权。");
        }

        // The flag is set only after every lock step succeeds, so a failed acquire leaves the
        // session unacquired.
        _cleanup.Acquire();
        _acquired = true;
    }

    public BluRaySequentialMediaInfo ReadMedia()
    {
        RequireAcquired();
        return _commands.ReadMedia();
    }

    public OpticalWriteSpeed ConfigureWrite(OpticalWriteSpeed requested)
    {
        RequireAcquired();
        if (_configured)
        {
            throw new InvalidOperationException("蓝光写入参数已经设置。");
        }

        // A null request keeps the drive's current speed. Either way, the returned value is read
        // back from the speed format, so it reflects what the drive reports rather than what was
        // asked for.
        if (requested is not null)
        {
            requested.Validate();
            _speedFormat.SetWriteSpeed(requested.SectorsPerSecond, requested.RotationTypeIsPureCav);
        }

        var actual = new OpticalWriteSpeed(
            Convert.ToInt32(_speedFormat.CurrentWriteSpeed),
            Convert.ToBoolean(_speedFormat.CurrentRotationTypeIsPureCAV));
        actual.Validate();
        // Set only after validation, so a failed readback leaves the session unconfigured and
        // ConfigureWrite can be called again.
        _configured = true;
        return actual;
    }

    public void Write(IStream content, uint sectorCount)
    {
        RequireAcquired();
        if (!_configured)
        {
            throw new InvalidOperationException("必须先设置蓝光顺序写入参数。");
        }

        // The cancel predicate reads the shared flag on every poll, so a CancelWrite from another
        // thread is noticed in the middle of the write.
        BluRaySequentialWriter.Write(
            _transport,
            content,
            sectorCount,
            _reportWriteProgress,
            () => Volatile.Read(ref _cancelRequested) != 0,
            reportDiagnostics: _reportDiagnostics);
    }

    public void CancelWrite() => Interlocked.Exchange(ref _cancelRequested, 1);

    public void Flush()
    {
        RequireAcquired();
        _commands.SynchronizeCache();
    }

    public void CloseTrack(int trackNumber)
    {
        RequireAcquired();
        _commands.CloseTrack(trackNumber);
    }

    public void CloseDisc()
    {
        RequireAcquired();
        _commands.CloseDisc();
    }

    public void Release()
    {
        // The flags are cleared before the cleanup runs, and the cancel flag is reset so the next
        // write after reacquiring does not start already cancelled.
        _acquired = false;
        _configured = false;
        Interlocked.Exchange(ref _cancelRequested, 0);
        _cleanup.Release();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Marked disposed before the cleanup runs, so a repeated Dispose returns early even if the
        // cleanup threw.
        _disposed = true;
        _acquired = false;
        _configured = false;
        _cleanup.Dispose();
    }

    private void RequireAcquired()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_acquired)
        {
            throw new InvalidOperationException("尚未独占并锁定蓝光刻录机。");
        }
    }
}
