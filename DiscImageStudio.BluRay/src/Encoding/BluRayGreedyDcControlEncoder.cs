/*
 * Picks a frame's DC-control bits one at a time. For each bit it encodes the whole recording frame
 * with that bit set to 0 and to 1, and keeps whichever gives the smaller absolute running digital
 * sum. Score counts channel levels only up to the block after the bit being decided. For the last
 * bit it adds the first 69 channel bits of the next frame, built from that frame's sync and ECC
 * data when a lookahead frame is given. CountSuboptimalDecisions reuses Score to audit a finished
 * set of bits by flipping each bit alone.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>
/// Chooses each DC-control bit of a frame in turn to minimise the absolute
/// digital sum so far. The last decision also counts the start of the next frame.
/// </summary>
public static class BluRayGreedyDcControlEncoder
{
    public static BluRayBalancedFrameResult Encode(
        ReadOnlySpan<byte> eccFrame,
        int frameWithinAddressUnit,
        ReadOnlySpan<byte> nextEccFrame = default,
        bool precedingFrameUsedTermination = false,
        byte initialChannelLevel = 0,
        long initialDigitalSum = 0)
    {
        BluRayDigitalSum.ValidateInitial(initialDigitalSum);
        if (!nextEccFrame.IsEmpty && nextEccFrame.Length != BluRayEccEncoder.EccBytesPerFrame)
            throw new ArgumentException(
                "Next-frame lookahead requires 155 ECC bytes.", nameof(nextEccFrame));

        byte[] controls = new byte[BluRayRecordingFrameEncoder.DcControlBitsPerFrame];
        BluRayRecordingFrameResult? selected = null;

        // Later bits are still 0 when a bit is decided, and a tie keeps 0. selected matches the
        // final bits because each pass encodes with all earlier choices fixed.
        for (int control = 0; control < controls.Length; ++control)
        {
            controls[control] = 0;
            BluRayRecordingFrameResult zero =
                BluRayRecordingFrameEncoder.Encode(
                    eccFrame, frameWithinAddressUnit, controls,
                    precedingFrameUsedTermination, initialChannelLevel);
            controls[control] = 1;
            BluRayRecordingFrameResult one =
                BluRayRecordingFrameEncoder.Encode(
                    eccFrame, frameWithinAddressUnit, controls,
                    precedingFrameUsedTermination, initialChannelLevel);

            // Encode passes no next control bits, so Score assumes all-zero controls for the
            // lookahead frame.
            long zeroScore = Score(zero, control, nextEccFrame, default, frameWithinAddressUnit, initialDigitalSum);
            long oneScore = Score(one, control, nextEccFrame, default, frameWithinAddressUnit, initialDigitalSum);
            bool chooseOne = oneScore < zeroScore;
            controls[control] = (byte)(chooseOne ? 1 : 0);
            selected = chooseOne ? one : zero;
        }

        return new BluRayBalancedFrameResult(
            selected!, controls, initialDigitalSum + selected!.DigitalSum);
    }

    /// <summary>Counts greedy decisions which do not minimise the same scoring function.</summary>
    public static int CountSuboptimalDecisions(
        ReadOnlySpan<byte> eccFrame,
        int frameWithinAddressUnit,
        ReadOnlySpan<byte> dcControlBits,
        ReadOnlySpan<byte> nextEccFrame = default,
        ReadOnlySpan<byte> nextDcControlBits = default,
        bool precedingFrameUsedTermination = false,
        byte initialChannelLevel = 0,
        long initialDigitalSum = 0)
    {
        BluRayDigitalSum.ValidateInitial(initialDigitalSum);
        bool haveLookahead = !nextEccFrame.IsEmpty;
        if (haveLookahead != !nextDcControlBits.IsEmpty ||
            (haveLookahead && (nextEccFrame.Length != BluRayEccEncoder.EccBytesPerFrame ||
                               nextDcControlBits.Length != BluRayRecordingFrameEncoder.DcControlBitsPerFrame)))
            throw new ArgumentException(
                "Supply the next frame and all its final control bits together.");

        var controls = dcControlBits.ToArray();
        var actual = BluRayRecordingFrameEncoder.Encode(
            eccFrame, frameWithinAddressUnit, controls,
            precedingFrameUsedTermination, initialChannelLevel);
        int suboptimal = 0;

        // Each bit is flipped and then restored, so every alternative differs from the supplied
        // bits in exactly one place. Unlike in Encode, the bits after it keep their supplied
        // values and the lookahead uses the real next controls.
        for (int control = 0; control < controls.Length; ++control)
        {
            controls[control] ^= 1;
            BluRayRecordingFrameResult alternative = BluRayRecordingFrameEncoder.Encode(
                eccFrame, frameWithinAddressUnit, controls,
                precedingFrameUsedTermination, initialChannelLevel);
            controls[control] ^= 1;

            if (Score(alternative, control, nextEccFrame, nextDcControlBits,
                      frameWithinAddressUnit, initialDigitalSum) <
                Score(actual, control, nextEccFrame, nextDcControlBits,
                      frameWithinAddressUnit, initialDigitalSum))
                ++suboptimal;
        }
        return suboptimal;
    }

    private static long Score(
        BluRayRecordingFrameResult frame,
        int control,
        ReadOnlySpan<byte> nextEccFrame,
        ReadOnlySpan<byte> nextDcControlBits,
        int frameWithinAddressUnit,
        long initialDigitalSum)
    {
        // Counts levels through the block after the current bit: control 0 covers 2·69 = 138
        // levels, and later bits are capped at the frame's channel-bit count.
        int levelsDecided = Math.Min((control + 2) * 69, BluRayRecordingFrameEncoder.ChannelBitsPerFrame);
        long sum = initialDigitalSum;

        var decided = frame.ChannelLevels.AsSpan(0, levelsDecided);
        for (int i = 0; i < decided.Length; i++)
        {
            byte level = decided[i];
            sum += level == 0 ? -1 : 1;
        }

        // Only the last decision looks past the frame; its 69 appended bits are toggled NRZI-style
        // from the frame's final level.
        if (control == 27)
        {
            byte[] effective;
            if (!nextEccFrame.IsEmpty)
            {
                ReadOnlySpan<byte> nextControls = nextDcControlBits.IsEmpty
                    ? new byte[BluRayRecordingFrameEncoder.DcControlBitsPerFrame]
                    : nextDcControlBits;
                var nextData = BluRayRecordingFrameEncoder.CreateDataBits(nextEccFrame, nextControls);
                // The next sync uses index (frameWithinAddressUnit + 1) % 31, so frame 30 is
                // followed by frame 0. Its 17PP data starts from the sync's last bit, and the
                // first 39 modulation bits fill positions 30 to 68.
                var sync = BluRayRecordingFrameEncoder.CreateFrameSync(
                    (frameWithinAddressUnit + 1) % 31,
                    frame.UsedTermination);
                var encoded = BluRay17PpEncoder.Encode(
                    nextData, sync[^1]);
                effective = new byte[69];
                sync.CopyTo(effective, 0);
                encoded.ModulationBits.AsSpan(0, 39).CopyTo(
                    effective.AsSpan(30));
            }
            else
            {
                effective = new byte[69];
                BluRayRecordingFrameEncoder.CreateFrameSync(0, frame.UsedTermination).CopyTo(effective, 0);
                // Without a lookahead frame, the frame-0 sync is followed by a 1 at every ninth
                // position from 31: 31, 40, 49, 58 and 67.
                for (int i = 31; i < effective.Length; i += 9)
                    effective[i] = 1;
            }

            byte level = frame.FinalChannelLevel;
            foreach (byte bit in effective)
            {
                level ^= bit;
                sum += level == 0 ? -1 : 1;
            }
        }
        return Math.Abs(sum);
    }

}
