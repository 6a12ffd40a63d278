/*
 * Turns written-sector positions and stage changes into OpticalBurnProgress reports. It keeps the
 * last start LBA, the completed bytes and a queue of timed byte samples, so the write rate is
 * averaged over about two seconds. Stage reports clear that window, so the next sector report
 * starts afresh. Exceptions thrown by the callback are swallowed in Publish.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DiscImageStudio.Burning;

/// <summary>
/// Turns IMAPI's write callbacks into progress reports with a write rate
/// averaged over a short sliding window.
/// </summary>
internal sealed partial class ImapiWriteProgressReporter
{
    private readonly int _sectorBytes;
    private readonly long _totalBytes;
    private readonly Action<OpticalBurnProgress>? _report;
    private readonly Func<TimeSpan> _elapsed;
    private int? _startLba;
    private long _completedBytes;
    private TimeSpan _lastTime;
    private readonly Queue<(TimeSpan Time, long Bytes)> _samples = new();

    internal ImapiWriteProgressReporter(
        OpticalBurnMediaKind mediaKind,
        long totalBytes,
        Action<OpticalBurnProgress>? report,
        Func<TimeSpan>? elapsed = null)
    {
        // Unknown media kinds throw here, before totalBytes is checked.
        _sectorBytes = OpticalBurnMedia.GetSectorBytes(mediaKind);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(totalBytes);
        _totalBytes = totalBytes;
        _report = report;
        var started = Stopwatch.GetTimestamp();
        // The default clock counts from construction, and a supplied elapsed function replaces it.
        _elapsed = elapsed ?? (() => Stopwatch.GetElapsedTime(started));
    }

    internal void ReportDataUpdate(object eventArgs) => ReportUpdate(eventArgs, false, false);
    internal void ReportRawCdUpdate(object eventArgs) => ReportUpdate(eventArgs, true, false);
    internal void ReportEngineUpdate(object eventArgs) => ReportUpdate(eventArgs, false, true);

    /// <summary>
    /// Reports bytes accepted by the device, rounded down to whole sectors
    /// rather than reporting a partial sector as written.
    /// </summary>
    internal void ReportAcceptedBytes(long completedBytes, long totalBytes)
        => ReportWrittenSectors(0, checked((int)(completedBytes / _sectorBytes)) - 1, acceptedByDevice: true);

    internal void ReportWrittenSectors(int startLba, int lastWrittenLba, bool acceptedByDevice = false)
    {
        var now = _elapsed();
        // The sector count is clamped at zero and capped at the whole sectors in _totalBytes. For
        // example, LBAs 0..9 at 2048 give 20480 bytes, and a total of 5000 caps the result at
        // 4096.
        var bytes = Math.Min(Math.Max(0L, (long)lastWrittenLba - startLba + 1L),
            _totalBytes / _sectorBytes) * _sectorBytes;
        // A new start LBA, bytes going backwards or time going backwards resets the window, so the
        // rate never mixes separate runs.
        if (_startLba != startLba || bytes < _completedBytes || now < _lastTime) _samples.Clear();
        _startLba = startLba; _completedBytes = bytes; _lastTime = now;
        _samples.Enqueue((now, bytes));
        while (_samples.Count > 1 && now - _samples.Peek().Time > TimeSpan.FromSeconds(2)) _samples.Dequeue();
        var (previousTime, previousBytes) = _samples.Peek();
        var elapsed = (now - previousTime).TotalSeconds;
        // The rate stays null until the oldest sample is at least one second old. For example, 4
        // MiB gained over 2 s gives 2 MiB/s.
        double? rate = elapsed >= 1 ? (bytes - previousBytes) / elapsed : null;
        var action = acceptedByDevice ? "刻录机已接收" : "正在刻录";
        Publish(new OpticalBurnProgress("write", $"{action} {bytes/1024.0/1024.0:F1} / {_totalBytes/1024.0/1024.0:F1} MiB…",
            bytes, _totalBytes, rate));
    }

    internal void ReportStage(string stage, string message)
    {
        // A null start LBA never equals an int, so the next sector report also clears the samples.
        _samples.Clear(); _startLba = null;
        Publish(new OpticalBurnProgress(stage, message, _completedBytes, _totalBytes, null));
    }

    private void Publish(OpticalBurnProgress progress)
    {
        // Callback failures do not propagate into the writing code.
        try { _report?.Invoke(progress); } catch { }
    }
}
