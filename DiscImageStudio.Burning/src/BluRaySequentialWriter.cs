/*
 * Streams a source IStream to a Blu-ray recorder as consecutive WRITE(10) commands, one 32-sector
 * cluster per command, starting at LBA 0. Write first checks the sector count and the stream
 * length, then loops: ReadBlock fills the transfer buffer from the stream, CreateWriteCommand
 * builds the command for the current LBA, and the transport sends it. Each pass adds up read and
 * command timings and keeps a ring of the last eight successful commands for failure diagnostics.
 * Progress and diagnostic callbacks are throttled, and any exception they throw is swallowed. A
 * failed command raises BluRayWriteException at once with no retry, and cancellation is checked
 * between steps but not during a command.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DiscImageStudio.Burning;

internal static class BluRaySequentialWriter
{
    internal const int SectorBytes = 2048;
    // BD 簇：32 × 2,048 = 65,536 字节，每条 WRITE 命令写一个完整簇。
    internal const int SectorsPerWrite = 32;
    /// <summary>
    /// 65,536 bytes, which is the size of both the managed read buffer and the transfer buffer.
    /// </summary>
    internal const int BytesPerWrite = SectorsPerWrite * SectorBytes;
    internal const uint WriteTimeoutSeconds = 200;
    /// <summary>
    /// Upper bound on sectorCount and on the start of the last cluster; the error message in Write
    /// calls it single-layer capacity.
    /// </summary>
    private const uint MaximumSectors = 12_219_392;
    /// <summary>
    /// Size of the ring of recent successful command timings; Describe in BluRayWriteDiagnostics
    /// tells readers there are at most 8.
    /// </summary>
    private const int DiagnosticHistoryCapacity = 8;
    /// <summary>
    /// Origin passed to IStream.Seek; with a zero offset, Seek reports the current position without
    /// moving it.
    /// </summary>
    private const int StreamSeekCurrent = 1;
    /// <summary>
    /// This HResult counts as a failed command even though it is not negative, so the failure test
    /// can't rely on the sign alone.
    /// </summary>
    private const int ScsiCheckConditionHResult = 0x00AA0200;

    internal static void Write(
        IMmcCommandTransport transport,
        IStream content,
        uint sectorCount,
        Action<long, long>? reportProgress = null,
        Func<bool>? isCancellationRequested = null,
        Func<TimeSpan>? elapsed = null,
        Action<string>? reportDiagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(content);
        // Example: 64 sectors passes, while 33 fails the cluster check; zero is rejected, so the
        // loop always sends at least one command.
        if (sectorCount == 0 || sectorCount % SectorsPerWrite != 0 || sectorCount > MaximumSectors)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sectorCount),
                "BD-R writes require complete 32-sector clusters within single-layer capacity.");
        }
        ThrowIfCancelled(isCancellationRequested);

        long startedAt = Stopwatch.GetTimestamp();
        // When no clock is injected, elapsed measures from the start of this call; every timing
        // below subtracts two readings of the same clock.
        elapsed ??= () => Stopwatch.GetElapsedTime(startedAt);
        TimeSpan writeStarted = elapsed();
        // Example: 64 sectors give 131,072 bytes; the long cast keeps the full-capacity product
        // from overflowing 32-bit arithmetic.
        long expectedLength = sectorCount * (long)SectorBytes;
        content.Stat(out STATSTG statistics, 1);
        // The stream's reported size must equal the planned bytes exactly, so a longer or shorter
        // stream is rejected before any command is sent.
        if (statistics.cbSize != expectedLength)
        {
            throw new ArgumentException("蓝光流长度与计划写入的扇区数不一致。", nameof(content));
        }
        // Buffer handed to the transport, sized for one cluster and built with the transport's
        // transfer limits; stream data goes into readBuffer first and is copied here.
        using var buffer = new AlignedMmcWriteBuffer(BytesPerWrite, transport.GetWriteTransferLimits());
        byte[] readBuffer = new byte[BytesPerWrite];
        // Seek 返回 64 位位置、Read 返回 32 位计数，两者共用这块 8 字节内存。
        IntPtr countPointer = Marshal.AllocHGlobal(sizeof(ulong));
        TimeSpan lastProgress = TimeSpan.Zero;
        // Ring of successful timings: recentNext is the next slot (taken mod 8) and recentCount is
        // the total number of successes.
        var recent = new BluRayWriteTiming[DiagnosticHistoryCapacity];
        int recentNext = 0, recentCount = 0;
        long acceptedBytes = 0;
        TimeSpan totalSourceRead = TimeSpan.Zero, totalCommand = TimeSpan.Zero;
        // Window snapshots: each diagnostic report subtracts these from the running totals to get
        // per-window figures, and then they are reset.
        TimeSpan windowStarted = writeStarted, windowSourceRead = TimeSpan.Zero, windowCommand = TimeSpan.Zero;
        long windowAcceptedBytes = 0;
        try
        {
            // The stream must sit at position 0, because LBA 0 receives the first bytes read.
            content.Seek(0, StreamSeekCurrent, countPointer);
            if (Marshal.ReadInt64(countPointer) != 0)
            {
                throw new ArgumentException("蓝光写入必须从源数据流的起始位置开始。", nameof(content));
            }
            // Reports 0 of the total before the first command, so subscribers learn the full size
            // early.
            Publish(reportProgress, 0, expectedLength);
            for (uint lba = 0; lba < sectorCount; lba += SectorsPerWrite)
            {
                ThrowIfCancelled(isCancellationRequested);
                TimeSpan sourceReadStarted = elapsed();
                // Returns only once a full 65,536-byte cluster is in the transfer buffer, and
                // throws otherwise; a partial cluster never reaches the drive.
                ReadBlock(content, readBuffer, buffer.Pointer, countPointer, isCancellationRequested);
                TimeSpan sourceReadElapsed = elapsed() - sourceReadStarted;
                totalSourceRead += sourceReadElapsed;
                ThrowIfCancelled(isCancellationRequested);
                // Example: lba 64 yields a command that addresses sectors 64 to 95.
                byte[] command = CreateWriteCommand(lba);
                TimeSpan commandStarted = elapsed();
                MmcCommandResult result;
                Exception? communicationException = null;
                try
                {
                    result = transport.SendData(
                        command,
                        buffer.Pointer,
                        BytesPerWrite,
                        WriteTimeoutSeconds);
                }
                catch (Exception ex) when (
                    ex is COMException or IOException)
                {
                    // Only COM and IO errors become a failed result, carrying the exception's
                    // HResult and empty sense; any other exception type propagates without
                    // diagnostics.
                    communicationException = ex;
                    result = new MmcCommandResult(ex.HResult, [], []);
                }
                TimeSpan commandFinished = elapsed();
                TimeSpan commandElapsed = commandFinished - commandStarted;
                totalCommand += commandElapsed;
                var timing = new BluRayWriteTiming(lba, SectorsPerWrite, sourceReadElapsed, commandElapsed);
                // A failed command is never added to the ring or to acceptedBytes, so the
                // diagnostics count only clusters the device accepted.
                if (communicationException is not null || result.HResult < 0
                    || result.HResult == ScsiCheckConditionHResult)
                {
                    int historyCount = Math.Min(recentCount, DiagnosticHistoryCapacity);
                    var recentCommands = new BluRayWriteTiming[historyCount];
                    for (int i = 0; i < historyCount; i++)
                    {
                        // Copies the ring oldest first. Example: after 10 successes, recentNext is
                        // 10 and historyCount is 8, so the indices run 2 to 7, then 0 and 1. The
                        // index can't go negative because recentNext is never below historyCount.
                        recentCommands[i] = recent[(recentNext - historyCount + i) % DiagnosticHistoryCapacity];
                    }
                    var diagnostics = new BluRayWriteDiagnostics(
                        acceptedBytes,
                        recentCount,
                        totalSourceRead,
                        totalCommand,
                        commandFinished - writeStarted,
                        Array.AsReadOnly(recentCommands),
                        timing);
                    // Thrown without retrying the command; the caller decides what to do with a
                    // partly written disc.
                    throw new BluRayWriteException(
                        lba,
                        SectorsPerWrite,
                        WriteTimeoutSeconds,
                        commandElapsed,
                        result,
                        communicationException,
                        diagnostics);
                }
                recent[recentNext % DiagnosticHistoryCapacity] = timing;
                recentNext++;
                recentCount++;
                acceptedBytes += BytesPerWrite;
                // Bytes done through this cluster. Example: lba 32 gives (32 + 32) × 2,048 =
                // 131,072, which equals expectedLength for a 64-sector write.
                long completed = (lba + SectorsPerWrite) * (long)SectorBytes;
                TimeSpan writeElapsed = commandFinished - writeStarted;
                // At most one progress report per 250 ms of write time, but the final cluster
                // always reports, so subscribers see the full total.
                if (writeElapsed - lastProgress >= TimeSpan.FromMilliseconds(250)
                    || completed == expectedLength)
                {
                    Publish(reportProgress, completed, expectedLength);
                    lastProgress = writeElapsed;
                }
                TimeSpan windowElapsed = commandFinished - windowStarted;
                // Diagnostics cover windows of at least 10 seconds; the last cluster flushes a
                // shorter final window, marked as final.
                if (reportDiagnostics is not null
                    && (windowElapsed >= TimeSpan.FromSeconds(10) || completed == expectedLength))
                {
                    PublishDiagnostics(reportDiagnostics, FormatWindowDiagnostics(
                        windowElapsed, acceptedBytes - windowAcceptedBytes, acceptedBytes,
                        totalSourceRead - windowSourceRead, totalCommand - windowCommand,
                        completed == expectedLength));
                    windowStarted = commandFinished;
                    windowSourceRead = totalSourceRead;
                    windowCommand = totalCommand;
                    windowAcceptedBytes = acceptedBytes;
                }
                // Checked again after the command, so a cancel is noticed before the next read
                // starts.
                ThrowIfCancelled(isCancellationRequested);
            }
        }
        finally
        {
            // Freed on every path, including the cancel, validation and write-failure exceptions
            // thrown inside the try.
            Marshal.FreeHGlobal(countPointer);
        }
    }

    /// <summary>
    /// Fills destination with exactly one cluster through repeated IStream.Read calls, since a
    /// single call may return fewer bytes than asked. Each chunk lands in readBuffer and is copied
    /// to destination at offset total. Example: reads of 40,000 and then 25,536 bytes fill the
    /// cluster in two passes.
    /// </summary>
    private static void ReadBlock(
        IStream content, byte[] readBuffer, nint destination,
        nint countPointer, Func<bool>? isCancellationRequested)
    {
        int total = 0;
        while (total < BytesPerWrite)
        {
            ThrowIfCancelled(isCancellationRequested);
            int remaining = BytesPerWrite - total;
            // Cleared before each call, so a Read that doesn't set the count is seen as 0 and ends
            // the block with EndOfStreamException.
            Marshal.WriteInt32(countPointer, 0);
            content.Read(readBuffer, remaining, countPointer);
            int read = Marshal.ReadInt32(countPointer);
            // Zero means the stream ended early, and a count above what was asked for would
            // overrun the transfer buffer.
            if (read <= 0 || read > remaining)
            {
                throw new EndOfStreamException(
                    $"蓝光流未提供完整写入块：已读取 {total} / {BytesPerWrite} 字节，本次返回 {read} 字节。");
            }
            Marshal.Copy(readBuffer, 0, nint.Add(destination, total), read);
            total += read;
        }
    }

    /// <summary>
    /// Builds a 10-byte WRITE(10) command: opcode in byte 0, big-endian LBA in bytes 2 to 5,
    /// big-endian transfer length 32 in bytes 7 and 8, and all other bytes zero. The LBA must start
    /// a cluster, and the whole cluster must end within MaximumSectors. Example: lba 64 gives bytes
    /// 2 to 5 = 00 00 00 40 and bytes 7 and 8 = 00 20.
    /// </summary>
    internal static byte[] CreateWriteCommand(uint lba)
    {
        if (lba % SectorsPerWrite != 0 || lba > MaximumSectors - SectorsPerWrite)
        {
            throw new ArgumentOutOfRangeException(nameof(lba));
        }
        var command = new byte[10];
        command[0] = 0x2A;
        BinaryPrimitives.WriteUInt32BigEndian(command.AsSpan(2, 4), lba);
        BinaryPrimitives.WriteUInt16BigEndian(command.AsSpan(7, 2), SectorsPerWrite);
        return command;
    }

    /// <summary>
    /// A null callback means the write is never cancelled.
    /// </summary>
    private static void ThrowIfCancelled(Func<bool>? isCancellationRequested)
    {
        if (isCancellationRequested?.Invoke() == true)
        {
            throw new OperationCanceledException("蓝光刻录已取消。");
        }
    }

    /// <summary>
    /// Forwards progress, and a null callback is simply skipped.
    /// </summary>
    private static void Publish(
        Action<long, long>? reportProgress, long completed, long total)
    {
        try { reportProgress?.Invoke(completed, total); }
        catch { /* 显示层尽力而为；刻录写入不能因为进度订阅者失败而被取消。 */ }
    }

    /// <summary>窗口耗时是整段墙钟时间，源流读取与 WRITE 只是其中的组成部分；源流读取不是纯 CPU 生成耗时。</summary>
    private static string FormatWindowDiagnostics(
        TimeSpan windowElapsed, long windowAcceptedBytes, long acceptedBytes,
        TimeSpan sourceReadElapsed, TimeSpan commandElapsed, bool finalWindow)
    {
        // Example: 65,536,000 bytes over 10 s gives 6.554 MB/s, and 2 s of source reads is 20.0%;
        // a zero-length window prints placeholders instead of dividing by zero.
        double seconds = windowElapsed.TotalSeconds;
        string speed = seconds > 0
            ? $"{windowAcceptedBytes / seconds / 1_000_000:F3} MB/s"
            : "测量时间不足";
        string sourcePercent = seconds > 0
            ? $"{sourceReadElapsed.TotalSeconds / seconds * 100:F1}%" : "—";
        string commandPercent = seconds > 0
            ? $"{commandElapsed.TotalSeconds / seconds * 100:F1}%" : "—";
        return $"BD 写入诊断{(finalWindow ? "（最后窗口）" : string.Empty)}：窗口 {seconds:F3} 秒，" +
            $"设备接受速度={speed}；源流读取（含阻塞/拷贝）={sourceReadElapsed.TotalSeconds:F3} 秒（{sourcePercent}），" +
            $"WRITE（含传输/设备等待）={commandElapsed.TotalSeconds:F3} 秒（{commandPercent}）；" +
            $"累计接受={acceptedBytes:N0} 字节。源流读取耗时不是纯 CPU 生成耗时。";
    }
    /// <summary>
    /// Called only when reportDiagnostics is non-null, and it swallows the callback's exceptions
    /// just as Publish does.
    /// </summary>
    private static void PublishDiagnostics(Action<string> reportDiagnostics, string message)
    {
        try { reportDiagnostics(message); } catch { /* 显示层失败不影响烧录。 */ }
    }
}
