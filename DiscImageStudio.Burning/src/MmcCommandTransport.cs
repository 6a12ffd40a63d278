/*
 * Sends MMC commands to an optical drive through a COM recorder and interprets the replies for
 * Blu-ray burning. BluRayMmcCommands builds each CDB and passes it to an IMmcCommandTransport. It
 * turns any failing HRESULT into an MmcCommandException that carries the parsed sense key, ASC and
 * ASCQ. Its close and cache operations send immediate-mode commands, then poll TEST UNIT READY and
 * the disc or track state until the drive reports completion. ImapiMmcCommandTransport does the
 * native transfer, staging device data in an aligned buffer whose limits it queries once and
 * caches.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscImageStudio.Burning;

/// <summary>
/// Raw outcome of one command: the transport's HRESULT, the sense buffer it filled, and whatever
/// data bytes came back, already trimmed to the returned count.
/// </summary>
internal sealed record MmcCommandResult(
    int HResult,
    byte[] Sense,
    byte[] Data);

/// <summary>
/// Alignment mask and largest page-aligned transfer size reported by the recorder; the IMAPI
/// transport also uses them to size its read staging buffer.
/// </summary>
internal sealed record MmcWriteTransferLimits(
    uint ByteAlignmentMask,
    uint MaximumPageAlignedBytes);

internal interface IMmcCommandTransport
{
    /// <summary>
    /// Sends a CDB and reads up to allocationLength bytes back. Callers treat zero as a command
    /// with no data phase.
    /// </summary>
    MmcCommandResult Execute(byte[] cdb, int allocationLength, uint timeoutSeconds);

    /// <summary>
    /// The write-side members are default interface methods, so a transport that only reads
    /// inherits versions that throw NotSupportedException.
    /// </summary>
    MmcWriteTransferLimits GetWriteTransferLimits() =>
        throw new NotSupportedException("This MMC transport does not support data writes.");

    MmcCommandResult SendData(
        byte[] cdb,
        IntPtr buffer,
        int bufferLength,
        uint timeoutSeconds) =>
        throw new NotSupportedException("This MMC transport does not support data writes.");
}

internal sealed class MmcCommandException : IOException
{
    /// <summary>
    /// Sense fields are parsed once here; when the sense format is not recognised, all three
    /// properties are -1.
    /// </summary>
    internal MmcCommandException(byte opcode, MmcCommandResult result)
        : base(Describe(opcode, result))
    {
        HResult = result.HResult;
        (int senseKey, int senseCode, int qualifier) = ReadSense(result.Sense);
        SenseKey = senseKey;
        AdditionalSenseCode = senseCode;
        AdditionalSenseQualifier = qualifier;
    }

    public int SenseKey { get; }

    public int AdditionalSenseCode { get; }

    public int AdditionalSenseQualifier { get; }

    /// <summary>
    /// False when ReadSense recognised neither the fixed nor the descriptor sense format.
    /// </summary>
    public bool HasValidSense => SenseKey >= 0;

    /// <summary>
    /// Matches NOT READY (key 2) with ASC 04 and ASCQ 01, 07 or 08, the states the polling loops
    /// wait through instead of failing.
    /// </summary>
    public bool IsOperationInProgress =>
        SenseKey == 0x02 &&
        AdditionalSenseCode == 0x04 &&
        AdditionalSenseQualifier is 0x01 or 0x07 or 0x08;

    private static string Describe(byte opcode, MmcCommandResult result)
    {
        (int senseKey, int senseCode, int qualifier) = ReadSense(result.Sense);
        string sense = senseKey >= 0
            ? $"Sense {senseKey:X2}/{senseCode:X2}/{qualifier:X2}"
            : "未返回有效的设备 Sense 数据";
        // This one HRESULT adds a note to the message that Windows reported the device as not
        // attached.
        string notAttached = result.HResult == unchecked((int)0x8007048F)
            ? "，Windows 报告设备未连接"
            : string.Empty;
        return $"蓝光命令 0x{opcode:X2} 失败（HRESULT 0x{result.HResult:X8}，{sense}{notAttached}）。";
    }

    /// <summary>
    /// Fixed-format sense (response code 0x70/0x71, bit 7 masked off) keeps the key in byte 2 and
    /// the ASC/ASCQ in bytes 12–13. Descriptor format (0x72/0x73) keeps them in bytes 1–3.
    /// </summary>
    private static (int Key, int Code, int Qualifier) ReadSense(byte[] sense)
    {
        if (sense.Length >= 14 && ((sense[0] & 0x7F) is 0x70 or 0x71))
        {
            return (sense[2] & 0x0F, sense[12], sense[13]);
        }
        if (sense.Length >= 4 && ((sense[0] & 0x7F) is 0x72 or 0x73))
        {
            return (sense[1] & 0x0F, sense[2], sense[3]);
        }
        return (-1, -1, -1);
    }
}

/// <summary>
/// All commands go through Execute, so any failing HRESULT surfaces as MmcCommandException before a
/// caller looks at the data.
/// </summary>
internal sealed class BluRayMmcCommands
{
    /// <summary>
    /// A non-negative HRESULT that Execute still treats as failure, because it signals that sense
    /// data came back with the command.
    /// </summary>
    internal const int CommandHasSenseData = 0x00AA0200;
    private IMmcCommandTransport _transport;

    public BluRayMmcCommands(IMmcCommandTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// Combines GET CONFIGURATION, READ DISC INFORMATION, READ FORMAT CAPACITIES and READ TRACK
    /// INFORMATION into one media snapshot for the last track of the last session.
    /// </summary>
    internal BluRaySequentialMediaInfo ReadMedia()
    {
        byte[] configuration = Read(0x46, 8);
        RequireLength(configuration, 8, "GET CONFIGURATION");
        // The header's length field excludes its own four bytes, so a value below 4 cannot cover
        // the current-profile field at bytes 6–7.
        if (BinaryPrimitives.ReadUInt32BigEndian(configuration.AsSpan(0, 4)) < 4)
        {
            throw new IOException("GET CONFIGURATION 返回了无效的长度字段。");
        }
        ushort profile = BinaryPrimitives.ReadUInt16BigEndian(configuration.AsSpan(6, 2));

        byte[] discInfo = Read(0x51, 64);
        RequireResponseLength(discInfo, 12, "READ DISC INFORMATION");
        // The low two bits of byte 2 are the disc status. Zero is blank, and elsewhere 1 is
        // treated as incomplete and 2 as finalized.
        bool discIsBlank = (discInfo[2] & 0x03) == 0;
        // The track number is split across byte 6 (low) and byte 11 (high). For example, 0x02 and
        // 0x01 give 258.
        int trackNumber = discInfo[6] | (discInfo[11] << 8);
        if (trackNumber == 0)
        {
            throw new IOException("蓝光盘未报告有效的可写轨道编号。");
        }

        byte[] formats = Read(0x23, 256);
        RequireLength(formats, 12, "READ FORMAT CAPACITIES");
        // Byte 3 is the capacity list length in whole 8-byte descriptors. For example, 16 needs at
        // least 20 bytes; only the first descriptor's block count and type bits are used.
        if (formats[3] < 8 || formats[3] % 8 != 0 || formats.Length < 4 + formats[3])
        {
            throw new IOException("蓝光格式容量描述符长度无效。");
        }
        uint totalBlocks = BinaryPrimitives.ReadUInt32BigEndian(formats.AsSpan(4, 4));
        int formatStatus = formats[8] & 0x03;

        // ReadTrack has already checked the track number and damage bit. The fields passed on are:
        // blank bit, next-writable-address valid bit, track start, next writable address, free
        // blocks and track size.
        byte[] track = ReadTrack(trackNumber);
        int actualTrackNumber = track[2] | (track[32] << 8);
        return new BluRaySequentialMediaInfo(
            profile,
            discIsBlank,
            formatStatus,
            (track[6] & 0x40) != 0,
            (track[7] & 0x01) != 0,
            BinaryPrimitives.ReadUInt32BigEndian(track.AsSpan(8, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(track.AsSpan(12, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(track.AsSpan(16, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(track.AsSpan(24, 4)),
            totalBlocks,
            actualTrackNumber);
    }

    /// <summary>
    /// Bit 0 of CDB byte 4 sets or clears the lock on the medium.
    /// </summary>
    internal void PreventRemoval(bool prevent) =>
        Execute([0x1E, 0, 0, 0, (byte)(prevent ? 1 : 0), 0], 0, 30);

    internal void SynchronizeCache()
    {
        // Byte 1 bit 0x02 is the immediate bit, so the drive answers at once and WaitUntilReady
        // waits out the flush.
        Execute([0x35, 0x02, 0, 0, 0, 0, 0, 0, 0, 0], 0, 120);
        WaitUntilReady();
    }

    internal void CloseTrack(int trackNumber)
    {
        if (trackNumber <= 0 || trackNumber > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(trackNumber));
        }
        // Already finalized or already closed counts as done, so calling this twice does not send
        // a second close.
        if (ReadDiscStatus() == 2 || IsTrackClosed(ReadTrack(trackNumber)))
        {
            return;
        }

        try
        {
            // CLOSE TRACK/SESSION in immediate mode (byte 1), close function 1 (byte 2), track
            // number big-endian in bytes 4–5.
            Execute([
                0x5B,
                0x01,
                0x01,
                0,
                (byte)(trackNumber >> 8),
                (byte)trackNumber,
                0,
                0,
                0,
                0
            ], 0, 120);
        }
        catch (MmcCommandException) when (
            IsDiscFinalizedAfterFailure() || IsTrackClosedAfterFailure(trackNumber))
        {
            return;
        }
        WaitUntilReady();
        WaitUntilTrackClosed(trackNumber);
    }

    internal void CloseDisc()
    {
        if (ReadDiscStatus() == 2)
        {
            return;
        }
        try
        {
            // Close function 6 on the whole disc, again in immediate mode, so completion is
            // confirmed by polling.
            Execute([0x5B, 0x01, 0x06, 0, 0, 0, 0, 0, 0, 0], 0, 120);
        }
        catch (MmcCommandException) when (IsDiscFinalizedAfterFailure())
        {
            return;
        }
        WaitUntilReady();
        WaitUntilDiscFinalized();
    }

    private int ReadDiscStatus()
    {
        byte[] discInfo = Read(0x51, 64);
        RequireResponseLength(
            discInfo, 12, "READ DISC INFORMATION");
        return discInfo[2] & 0x03;
    }

    /// <summary>
    /// Byte 1 = 1 selects addressing by track number, which overwrites the reserved bytes 2–5 of
    /// the generic 10-byte read CDB.
    /// </summary>
    private byte[] ReadTrack(int trackNumber)
    {
        byte[] cdb = CreateReadCdb(0x52, 48);
        cdb[1] = 0x01;
        BinaryPrimitives.WriteUInt32BigEndian(cdb.AsSpan(2, 4), checked((uint)trackNumber));
        byte[] track = Execute(cdb, 48, 30).Data;
        RequireResponseLength(track, 36, "READ TRACK INFORMATION");
        int actualTrackNumber = track[2] | (track[32] << 8);
        if (actualTrackNumber != trackNumber)
        {
            throw new IOException("蓝光盘返回了不同的轨道编号，已停止刻录操作。");
        }
        // Byte 5 bit 0x20 is the damage flag; a damaged track stops the operation rather than
        // being written or closed.
        if ((track[5] & 0x20) != 0)
        {
            throw new IOException("蓝光轨道已标记为损坏，已停止刻录操作。");
        }
        return track;
    }

    /// <summary>
    /// Closed means not blank, no valid next writable address and zero free blocks.
    /// </summary>
    private static bool IsTrackClosed(byte[] track) =>
        (track[6] & 0x40) == 0 &&
        (track[7] & 0x01) == 0 &&
        BinaryPrimitives.ReadUInt32BigEndian(track.AsSpan(16, 4)) == 0;

    /// <summary>
    /// Any error, including a second failure during this query, reads as "not finalized", so the
    /// caller rethrows the original error.
    /// </summary>
    private bool IsDiscFinalizedAfterFailure()
    {
        try
        {
            return ReadDiscStatus() == 2;
        }
        catch
        {
            return false;
        }
    }

    private bool IsTrackClosedAfterFailure(int trackNumber)
    {
        try
        {
            return IsTrackClosed(ReadTrack(trackNumber));
        }
        catch
        {
            return false;
        }
    }

    private void WaitUntilDiscFinalized()
    {
        WaitUntilCompleted(
            () =>
            {
                int status = ReadDiscStatus();
                if (status == 2)
                {
                    return true;
                }
                // While the close runs, status 1 (incomplete) is the only other value accepted;
                // anything else is a hard error.
                if (status != 1)
                {
                    throw new IOException("蓝光封盘后未返回有效的已完成盘片状态。");
                }
                return false;
            },
            "等待蓝光盘确认封盘完成超时。");
    }

    private void WaitUntilTrackClosed(int trackNumber)
    {
        WaitUntilCompleted(
            () =>
            {
                int status = ReadDiscStatus();
                if (status == 2)
                {
                    return true;
                }
                if (status != 1)
                {
                    throw new IOException(
                        "蓝光闭轨后未返回有效的已写入盘片状态。");
                }
                // The disc is still incomplete, so the track itself must report the closed state.
                return IsTrackClosed(ReadTrack(trackNumber));
            },
            "等待蓝光盘确认闭轨完成超时。");
    }

    /// <summary>
    /// Shares one 10-minute budget across all polls. After each unfinished poll it sleeps 200 ms
    /// and then waits for readiness with only the remaining time, so the total wait stays within
    /// the budget.
    /// </summary>
    private void WaitUntilCompleted(
        Func<bool> isComplete,
        string timeoutMessage)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                if (isComplete())
                {
                    break;
                }
            }
            catch (MmcCommandException exception)
            when (exception.IsOperationInProgress)
            {
                // The drive may temporarily reject the disc-status poll while
                // the previous operation is still flushing its final metadata.
            }
            if (stopwatch.Elapsed >= TimeSpan.FromMinutes(10))
            {
                throw new TimeoutException(timeoutMessage);
            }
            Thread.Sleep(200);
            TimeSpan remaining =
                TimeSpan.FromMinutes(10) - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException(timeoutMessage);
            }
            WaitUntilReady(remaining);
        }
    }

    /// <summary>
    /// Sends TEST UNIT READY (six zero bytes) until it succeeds. Only operation-in-progress sense
    /// is retried; any other failure propagates at once.
    /// </summary>
    internal void WaitUntilReady(TimeSpan? timeout = null)
    {
        TimeSpan effectiveTimeout = timeout ?? TimeSpan.FromMinutes(10);
        if (effectiveTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                Execute(new byte[6], 0, 30);
                break;
            }
            catch (MmcCommandException exception) when (
                exception.IsOperationInProgress)
            {
                if (stopwatch.Elapsed >= effectiveTimeout)
                {
                    throw new TimeoutException(
                        "等待蓝光盘完成写入收尾超时。",
                        exception);
                }
                // Sleeps 200 ms or the remaining time, whichever is shorter, but at least 1 ms, so
                // the final retry lands near the deadline.
                Thread.Sleep((int)Math.Min(
                    200,
                    Math.Max(1, (effectiveTimeout - stopwatch.Elapsed).TotalMilliseconds)));
            }
        }
    }

    private byte[] Read(byte opcode, ushort allocationLength)
    {
        return Execute(CreateReadCdb(opcode, allocationLength), allocationLength, 30).Data;
    }

    /// <summary>
    /// Bytes 7–8 carry the allocation length big-endian, which matches the byte count the transport
    /// is asked to read.
    /// </summary>
    private static byte[] CreateReadCdb(byte opcode, ushort allocationLength)
    {
        byte[] cdb = new byte[10];
        cdb[0] = opcode;
        BinaryPrimitives.WriteUInt16BigEndian(cdb.AsSpan(7, 2), allocationLength);
        return cdb;
    }

    /// <summary>
    /// The opcode in any exception comes from cdb[0], so messages name the command that failed.
    /// </summary>
    private MmcCommandResult Execute(byte[] cdb, int allocationLength, uint timeoutSeconds)
    {
        MmcCommandResult result = _transport.Execute(cdb, allocationLength, timeoutSeconds);
        // IMAPI also reports command-specific sense here. It is attached to
        // the exception so callers can distinguish these not-ready states.
        if (result.HResult < 0 || result.HResult == CommandHasSenseData)
        {
            throw new MmcCommandException(cdb[0], result);
        }
        return result;
    }

    private static void RequireLength(byte[] bytes, int minimum, string command)
    {
        if (bytes.Length < minimum)
        {
            throw new IOException($"{command} 返回的数据被截断（{bytes.Length} 字节）。");
        }
    }

    /// <summary>
    /// The leading 16-bit length excludes itself, hence +2. Only up to 48 (track) or 64 (disc)
    /// bytes must be present. For example, declared 100 with 64 returned passes; declared 34 with
    /// 30 returned fails.
    /// </summary>
    private static void RequireResponseLength(byte[] bytes, int minimum, string command)
    {
        RequireLength(bytes, minimum, command);
        int declared = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(0, 2)) + 2;
        int fixedLength = command == "READ TRACK INFORMATION" ? 48 : 64;
        if (declared < minimum || bytes.Length < Math.Min(declared, fixedLength))
        {
            throw new IOException($"{command} 返回了无效的长度字段。");
        }
    }
}

/// <summary>
/// Adapts a COM recorder object to IMmcCommandTransport. It reports HRESULTs back unchanged and
/// leaves their interpretation to BluRayMmcCommands.
/// </summary>
internal sealed class ImapiMmcCommandTransport : IMmcCommandTransport
{
    private readonly IDiscRecorder2ExCommands _recorder;
    /// <summary>
    /// Null until the first query; afterwards the same limits are reused for every transfer.
    /// </summary>
    private MmcWriteTransferLimits? _transferLimits;

    public ImapiMmcCommandTransport(object recorder)
    {
        // The interop cast fails here if the object does not implement the command interface.
        _recorder = (IDiscRecorder2ExCommands)recorder;
    }

    public MmcWriteTransferLimits GetWriteTransferLimits()
    {
        if (_transferLimits is not null)
        {
            return _transferLimits;
        }

        // Either query's failing HRESULT becomes an exception, and nothing is cached in that case.
        Marshal.ThrowExceptionForHR(
            _recorder.GetByteAlignmentMask(out uint byteAlignmentMask));
        Marshal.ThrowExceptionForHR(
            _recorder.GetMaximumPageAlignedTransferSize(
                out uint maximumPageAlignedBytes));
        return _transferLimits = new MmcWriteTransferLimits(
            byteAlignmentMask, maximumPageAlignedBytes);
    }

    public MmcCommandResult SendData(
        byte[] cdb,
        IntPtr buffer,
        int bufferLength,
        uint timeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(cdb);
        if (cdb.Length is < 6 or > 16 || buffer == IntPtr.Zero || bufferLength <= 0 || timeoutSeconds == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cdb));
        }
        // Every call gets a fresh 18-byte sense buffer. Write commands return no data bytes.
        byte[] senseBuffer = new byte[18];
        int hResult = _recorder.SendCommandSendDataToDevice(
            cdb,
            (uint)cdb.Length,
            senseBuffer,
            timeoutSeconds,
            buffer,
            checked((uint)bufferLength));
        return new MmcCommandResult(hResult, senseBuffer, Array.Empty<byte>());
    }

    public MmcCommandResult Execute(byte[] cdb, int allocationLength, uint timeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(cdb);
        if (cdb.Length is < 6 or > 16 || allocationLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cdb));
        }

        byte[] sense = new byte[18];
        // For no-data commands this stays an empty array, giving callers a non-null Data.
        byte[] data = new byte[allocationLength];
        int hResult;
        if (allocationLength == 0)
        {
            hResult = _recorder.SendCommandNoData(cdb, (uint)cdb.Length, sense, timeoutSeconds);
        }
        else
        {
            // Data is received into an aligned native buffer sized by the transfer limits and
            // copied into the managed array only after the call returns.
            using var buffer = new AlignedMmcWriteBuffer(
                allocationLength, GetWriteTransferLimits());
            hResult = _recorder.SendCommandGetDataFromDevice(
                cdb, (uint)cdb.Length, sense, timeoutSeconds, buffer.Pointer, (uint)data.Length,
                out uint returned);
            // A returned count above the request would overflow the copy, so it is rejected.
            // Otherwise data shrinks to exactly the returned length, and the HRESULT is left for
            // the caller to judge.
            if (returned > data.Length)
            {
                throw new IOException("IMAPI 返回了超过接收缓冲区的长度。");
            }
            Array.Resize(ref data, (int)returned);
            if (returned > 0)
            {
                Marshal.Copy(buffer.Pointer, data, 0, checked((int)returned));
            }
        }
        return new MmcCommandResult(hResult, sense, data);
    }
}
