/*
 * Tracks one burn's progress events and turns them into written bytes, a percentage, size text, a
 * live transfer rate and a drive-speed multiplier, and decides which event messages are worth
 * logging. Apply is the only method that changes the tracked state from events. The display
 * properties are recomputed from that state and the elapsed-time clock on every read, so the rate
 * can lapse without any new event. After a complete event or a call to Stop, Apply ignores all
 * further events and returns null.
 */
using System;
using System.Diagnostics;
using DiscImageStudio.Burning;
using DiscImageStudio.Localization;
using L = DiscImageStudio.Localization.L;

namespace DiscImageStudio.ViewModels;

/// <summary>Maintains one burn operation's periodic progress and rate presentation.</summary>
internal sealed class BurnProgressDisplay
{
    private readonly OpticalBurnMediaKind _mediaKind;
    private readonly Func<TimeSpan> _elapsed;
    private string? _lastPhase;
    private string? _lastMessage;
    private TimeSpan? _lastTransferLog;
    private TimeSpan? _lastWriteTime;
    private double? _bytesPerSecond;
    private bool _finished;

    internal BurnProgressDisplay(
        OpticalBurnMediaKind mediaKind,
        long totalBytes,
        Func<TimeSpan>? elapsed = null)
    {
        // Rejecting zero keeps the division by TotalBytes in Percent meaningful.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(totalBytes);
        _mediaKind = mediaKind;
        TotalBytes = totalBytes;
        var started = Stopwatch.GetTimestamp();
        // The clock can be injected; by default it measures elapsed time since construction from a
        // stopwatch timestamp.
        _elapsed = elapsed ?? (() => Stopwatch.GetElapsedTime(started));
    }

    internal long TotalBytes { get; }
    internal long WrittenBytes { get; private set; }

    /// <summary>Gets the current rate, or null after the three-second recency window expires.</summary>
    internal double? BytesPerSecond =>
        _lastWriteTime is { } written && _elapsed() - written <= TimeSpan.FromSeconds(3) ? _bytesPerSecond : null;

    internal double Percent => 100.0 * WrittenBytes / TotalBytes;

    internal string AmountText
    {
        get
        {
            // Totals below 1 GiB are shown in MiB with one decimal; for example, 524,288,000 bytes
            // shows as 500.0.
            if (TotalBytes < 1024L * 1024 * 1024)
            {
                return L.F($"已写入 {WrittenBytes / 1_048_576.0:0.0} / {TotalBytes / 1_048_576.0:0.0} MiB");
            }

            return L.F($"已写入 {WrittenBytes / 1_073_741_824.0:0.00} / {TotalBytes / 1_073_741_824.0:0.00} GiB");
        }
    }

    internal string RateText => BytesPerSecond is { } rate
        ? L.F($"实时 {rate / 1_048_576.0:0.00} MiB/s")
        : L.T("实时 — MiB/s");

    internal string MultiplierText
    {
        get
        {
            if (BytesPerSecond is not { } rate)
            {
                return "—×";
            }

            // CD rates are divided by 2352-byte sectors and other media by 2048, then scaled by
            // what OpticalWriteSpeed(1) reports for this media kind.
            var sectorSize = _mediaKind == OpticalBurnMediaKind.Cd ? 2352 : 2048;
            double multiplier = rate / sectorSize * new OpticalWriteSpeed(1).GetMultiplier(_mediaKind);
            return $"{multiplier:0.0}×";
        }
    }

    /// <summary>Applies a progress event while retaining only useful phase transitions in the log.</summary>
    internal string? Apply(OpticalBurnProgress progress)
    {
        if (_finished)
        {
            return null;
        }

        if (progress.Stage is "write" or "complete")
        {
            // The written count never goes backwards: it is clamped to 0..TotalBytes, a lower
            // count is ignored, and complete forces the full total.
            WrittenBytes = progress.Stage == "complete"
                ? TotalBytes
                : Math.Max(WrittenBytes, Math.Clamp(progress.CompletedBytes, 0, TotalBytes));
            _lastWriteTime = _elapsed();
            // Only a finite, non-negative rate from a write event is kept; a complete event or a
            // bad rate clears it, so RateText shows the dash.
            _bytesPerSecond = progress.Stage == "write"
                && progress.BytesPerSecond is { } rate && double.IsFinite(rate) && rate >= 0
                ? rate
                : null;
            _finished = progress.Stage == "complete";
        }
        else if (progress.Stage is "device" or "media" or "buffer" or "finalize")
        {
            // Leaving the write phase drops the rate so that a stale speed is not shown.
            _bytesPerSecond = null;
        }

        if (progress.Stage == "transfer")
        {
            var now = _elapsed();
            // Transfer messages are throttled to one per five seconds of elapsed time; the first
            // one always logs.
            if (_lastTransferLog is { } lastLog && now - lastLog < TimeSpan.FromSeconds(5))
            {
                return null;
            }

            _lastTransferLog = now;
            return progress.Message;
        }

        if (progress.Stage == "diagnostic")
        {
            return progress.Message;
        }

        // Repeated write events stay silent even when their text changes, while other phases also
        // log whenever their message differs.
        bool log = progress.Stage != _lastPhase
            || (progress.Stage != "write" && progress.Message != _lastMessage);
        _lastPhase = progress.Stage;
        _lastMessage = progress.Message;
        return log ? progress.Message : null;
    }

    internal void Stop()
    {
        // Freezes the display like a complete event, but leaves WrittenBytes at its last value.
        _bytesPerSecond = null;
        _finished = true;
    }
}
