/*
 * Lays out a whole recording unit as one channel-bit stream. It runs from a run-in of guard
 * patterns and two frame syncs, through 496 frames whose dc-control bits are chosen against the
 * running digital sum, to a closing sync, a handoff pattern and trailing guards. Encode runs the
 * ECC encoder first, while EncodeEccCluster takes an already encoded cluster. A local Append keeps
 * output position, channel level and digital sum in step as each bit is written. A second pass
 * replays each frame's saved inputs to count suboptimal dc-control decisions.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>Run-in, 496 recording frames, run-out, and optional guard 3.</summary>
public static class BluRayRecordingUnitEncoder
{
    /// <summary>
    /// The layout below matches these: run-in 132×20 + 30 + 40 + 30 + 20 = 2,760; frames 496 ×
    /// 1,932 = 958,272; run-out 30 + 54 + 51×20 = 1,104; guard 3 27×20 = 540.
    /// </summary>
    public const int RunInChannelBits = 2_760;
    public const int PhysicalClusterChannelBits = 958_272;
    public const int RunOutChannelBits = 1_104;
    public const int RecordingUnitChannelBits = 962_136;
    public const int Guard3ChannelBits = 540;

    /// <summary>
    /// Twenty channel bits, always appended whole by AppendGuard.
    /// </summary>
    private static readonly byte[] GuardPattern =
        "01001001010100001000".Select(bit => (byte)(bit - '0')).ToArray();

    /// <summary>
    /// Encode one scrambled physical-cluster equivalent through the complete recording-unit structure.
    /// Guard 3 is appended by default.
    /// </summary>
    public static BluRayRecordingUnitResult Encode(
        ReadOnlySpan<byte> userData,
        uint firstPhysicalSectorNumber,
        ReadOnlySpan<byte> addressFlags = default,
        ReadOnlySpan<byte> userControlData = default,
        bool appendGuard3 = true,
        byte initialChannelLevel = 0,
        long initialDigitalSum = 0,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return EncodeEccCluster(
            BluRayEccEncoder.Encode(userData, firstPhysicalSectorNumber, addressFlags, userControlData),
            firstPhysicalSectorNumber,
            appendGuard3,
            initialChannelLevel,
            initialDigitalSum,
            cancellationToken);
    }

    /// <summary>Encode a complete ECC cluster of 155-byte rows without re-running the ECC computation.</summary>
    public static BluRayRecordingUnitResult EncodeEccCluster(
        ReadOnlySpan<byte> eccCluster,
        uint firstPhysicalSectorNumber,
        bool appendGuard3 = true,
        byte initialChannelLevel = 0,
        long initialDigitalSum = 0,
        CancellationToken cancellationToken = default)
    {
        if (eccCluster.Length != BluRayEccEncoder.EccClusterBytes)
        {
            throw new ArgumentException("An ECC cluster contains 496 rows of 155 bytes.", nameof(eccCluster));
        }

        // Clusters must start on a 32-sector boundary: 64 passes, 65 fails.
        if ((firstPhysicalSectorNumber & 31) != 0
            || firstPhysicalSectorNumber > 0x07FFFFE0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstPhysicalSectorNumber));
        }

        if (initialChannelLevel > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(initialChannelLevel));
        }

        BluRayDigitalSum.ValidateInitial(initialDigitalSum);
        cancellationToken.ThrowIfCancellationRequested();

        var modulation = new byte[RecordingUnitChannelBits + (appendGuard3 ? Guard3ChannelBits : 0)];
        var levels = new byte[modulation.Length];
        var dc = new byte[BluRayRecordingFrameEncoder.DcControlBitsPerFrame * BluRayEccEncoder.RecordingFrames];
        int cursor = 0;
        byte level = initialChannelLevel;
        long sum = initialDigitalSum;

        // Shared by every writer: a 1 bit toggles the level, a 0 keeps it, and each resulting
        // level adds ±1 to sum.
        void Append(ReadOnlySpan<byte> bits)
        {
            foreach (byte bit in bits)
            {
                modulation[cursor] = bit;
                level ^= bit;
                levels[cursor++] = level;
                sum += level == 0 ? -1 : 1;
            }
        }

        void AppendGuard(int repeats)
        {
            for (int repeat = 0; repeat < repeats; repeat++)
            {
                Append(GuardPattern);
            }
        }

        AppendGuard(55);
        AppendGuard(77);
        Append(BluRayRecordingFrameEncoder.CreateFrameSync(6));
        AppendGuard(2);
        Append(BluRayRecordingFrameEncoder.CreateFrameSync(13));
        AppendGuard(1);

        bool preceding = false;
        var precedingByFrame = new bool[BluRayEccEncoder.RecordingFrames];
        var sumByFrame = new long[BluRayEccEncoder.RecordingFrames];
        // The 496 frames cycle through sync indexes 0 to 30 sixteen times via frame % 31.
        for (int frame = 0; frame < BluRayEccEncoder.RecordingFrames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The next row lets the dc-control choice look ahead; the last frame has none.
            ReadOnlySpan<byte> laterRow = frame == 495
                ? default
                : eccCluster.Slice((frame + 1) * BluRayEccEncoder.EccBytesPerFrame, BluRayEccEncoder.EccBytesPerFrame);
            // Saving the state entering each frame lets the second pass replay identical inputs.
            sumByFrame[frame] = sum;
            precedingByFrame[frame] = preceding;

            var frameResult = BluRayGreedyDcControlEncoder.Encode(
                eccCluster.Slice(frame * BluRayEccEncoder.EccBytesPerFrame, BluRayEccEncoder.EccBytesPerFrame),
                frame % 31,
                laterRow,
                preceding,
                level,
                sum);
            frameResult.DcControlBits.CopyTo(dc, frame * BluRayRecordingFrameEncoder.DcControlBitsPerFrame);
            Append(frameResult.Frame.ModulationBits);
            // This result sets the next frame's sync, and after the last frame the closing sync.
            preceding = frameResult.Frame.UsedTermination;
        }

        // The closing sync uses index 0 and carries the last frame's termination flag.
        Append(BluRayRecordingFrameEncoder.CreateFrameSync(0, preceding));

        // Ones land at indexes 1, 10, 19, 28, 37 and 46; every other bit is 0.
        var handoff = new byte[54];
        for (int index = 1; index < handoff.Length; index += 9)
        {
            handoff[index] = 1;
        }
        Append(handoff);
        AppendGuard(24);
        AppendGuard(27);
        if (appendGuard3)
        {
            AppendGuard(27);
        }

        // Catches any disagreement between the appended layout and the length constants.
        if (cursor != modulation.Length)
        {
            throw new InvalidOperationException("Incorrect recording-unit length.");
        }

        // Each frame is now judged with the next frame's final dc-control bits, which were not yet
        // chosen when it was encoded.
        int suboptimal = 0;
        for (int frame = 0; frame < BluRayEccEncoder.RecordingFrames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadOnlySpan<byte> laterRow = frame == 495
                ? default
                : eccCluster.Slice((frame + 1) * BluRayEccEncoder.EccBytesPerFrame, BluRayEccEncoder.EccBytesPerFrame);
            ReadOnlySpan<byte> laterBits = frame == 495
                ? default
                : dc.AsSpan((frame + 1) * BluRayRecordingFrameEncoder.DcControlBitsPerFrame,
                    BluRayRecordingFrameEncoder.DcControlBitsPerFrame);
            // The level index is the bit just before the frame; for frame 0 it is 2,759, the last
            // run-in bit.
            suboptimal += BluRayGreedyDcControlEncoder.CountSuboptimalDecisions(
                eccCluster.Slice(frame * BluRayEccEncoder.EccBytesPerFrame, BluRayEccEncoder.EccBytesPerFrame),
                frame % 31,
                dc.AsSpan(frame * BluRayRecordingFrameEncoder.DcControlBitsPerFrame,
                    BluRayRecordingFrameEncoder.DcControlBitsPerFrame),
                laterRow,
                laterBits,
                precedingByFrame[frame],
                levels[RunInChannelBits + (frame * BluRayRecordingFrameEncoder.ChannelBitsPerFrame) - 1],
                sumByFrame[frame]);
        }

        // The final sum includes guard and handoff bits, not only the frames.
        return new(firstPhysicalSectorNumber, modulation, levels, dc, appendGuard3, sum, suboptimal);
    }
}
