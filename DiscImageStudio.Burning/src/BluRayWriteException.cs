/*
 * Carries a failed Blu-ray WRITE(10) out of the writer. The message combines the cluster's LBA and
 * size, the timeout, the command duration, the text of an MmcCommandException built from the same
 * result, the raw sense bytes in hex or a note that none came back, a note that no retry was made,
 * and any timing diagnostics. The same values are exposed as properties, and HResult is taken from
 * the command result. BluRayWriteTiming holds one command's read and command times, and
 * BluRayWriteDiagnostics turns the totals, the failed block and the recent successes into text.
 */
using System.IO;

namespace DiscImageStudio.Burning;

/// <summary>保存当前 SPC-4 返回的 Sense 原始字节，调用方不必解析 UI/本机化文本。</summary>
internal sealed class BluRayWriteException : IOException
{
    /// <summary>
    /// When diagnostics is null, the null-conditional Describe call adds nothing to the message.
    /// </summary>
    internal BluRayWriteException(
        uint startLba,
        int sectors,
        uint timeoutSeconds,
        TimeSpan elapsed,
        MmcCommandResult result,
        Exception? innerException = null,
        BluRayWriteDiagnostics? diagnostics = null)
        : base(
            $"蓝光 WRITE(10) 0x2A 失败：LBA={startLba:N0}，扇区={sectors}，" +
            $"超时设置={timeoutSeconds} 秒，命令耗时={elapsed.TotalSeconds:F3} 秒；{new MmcCommandException(0x2A, result).Message}" +
            (result.Sense.Length == 0 ? " 无返回 Sense 数据。" : $" 原始 Sense={Convert.ToHexString(result.Sense)}。") +
            " 未自动重试此写入命令。" + diagnostics?.Describe(),
            innerException)
    {
        StartLba = startLba;
        SectorCount = sectors;
        TimeoutSeconds = timeoutSeconds;
        Elapsed = elapsed;
        // Replaces the exception's HResult with the command's, so code that catches it sees the
        // device or transport code.
        HResult = result.HResult;
        Sense = result.Sense.ToArray();
        Diagnostics = diagnostics;
    }

    internal uint StartLba { get; }
    internal int SectorCount { get; }
    internal uint TimeoutSeconds { get; }
    internal TimeSpan Elapsed { get; }
    internal byte[] Sense { get; }
    internal BluRayWriteDiagnostics? Diagnostics { get; }
}

/// <summary>
/// Timing for one command; every entry the writer creates has a SectorCount of 32.
/// </summary>
internal readonly record struct BluRayWriteTiming(
    uint StartLba,
    int SectorCount,
    TimeSpan SourceReadElapsed,
    TimeSpan CommandElapsed);

/// <summary>
/// 写入失败时的耗时诊断。源流读取耗时包含阻塞与块拷贝，不是纯 CPU 生成耗时。
/// </summary>
internal sealed record BluRayWriteDiagnostics(
    long AcceptedBytes,
    int AcceptedCommandCount,
    TimeSpan TotalSourceReadElapsed,
    TimeSpan TotalCommandElapsed,
    TimeSpan SessionElapsed,
    IReadOnlyList<BluRayWriteTiming> RecentSuccessfulCommands,
    BluRayWriteTiming FailedCommand)
{
    /// <summary>
    /// Starts with a line break so it can be appended straight after the exception text. The totals
    /// include the failed attempt, because the writer adds its read and command time before
    /// throwing. The list keeps the writer's order, oldest first.
    /// </summary>
    internal string Describe()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine()
            .Append($"写入诊断：设备已接受 {AcceptedBytes:N0} 字节 / {AcceptedCommandCount:N0} 次命令；")
            .Append($"累计源流读取（含阻塞及块拷贝）={TotalSourceReadElapsed.TotalSeconds:F3} 秒，")
            .Append($"累计 WRITE 命令={TotalCommandElapsed.TotalSeconds:F3} 秒，")
            .AppendLine($"本次写入调用={SessionElapsed.TotalSeconds:F3} 秒（耗时累计包含失败尝试）。")
            .Append($"失败块：源流读取={FailedCommand.SourceReadElapsed.TotalSeconds:F3} 秒，")
            .AppendLine($"WRITE={FailedCommand.CommandElapsed.TotalSeconds:F3} 秒。")
            .Append($"最近 {RecentSuccessfulCommands.Count} 次成功 WRITE（最多 8 次，按时间顺序）：");
        // An empty list leaves only the heading, for example when the very first command fails.
        foreach (BluRayWriteTiming timing in RecentSuccessfulCommands)
        {
            builder.AppendLine()
                .Append($"LBA={timing.StartLba:N0}，扇区={timing.SectorCount}，")
                .Append($"源流读取={timing.SourceReadElapsed.TotalSeconds:F3} 秒，")
                .Append($"WRITE={timing.CommandElapsed.TotalSeconds:F3} 秒");
        }
        return builder.ToString();
    }
}
