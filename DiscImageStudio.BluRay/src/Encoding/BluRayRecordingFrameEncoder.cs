/*
 * Builds one 1,932-bit recording frame. It starts with a 30-bit frame sync chosen by the frame's
 * index within its address unit. The 17PP modulation of the 155 ECC bytes, interleaved with 28
 * caller-supplied dc-control bits, follows it. The preceding frame's termination result sets the
 * sync's first bit, and CreateFrameSync is also used on its own by the recording-unit encoder.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>Creates recording frames where the frame sync precedes the modulated data.</summary>
public static class BluRayRecordingFrameEncoder
{
    public const int DcControlBitsPerFrame = 28;
    public const int ModulatedDataBitsPerFrame = 1268;
    public const int ChannelBitsPerFrame = 1932;

    /// <summary>
    /// Entry n picks which of the SyncSignatures entries frame n carries; its 31 entries cover
    /// frames 0 through 30.
    /// </summary>
    private static readonly byte[] SyncSequence =
    [
        0, 1, 2, 3, 3, 1, 4, 1,
        5, 5, 4, 3, 4, 6, 6, 3,
        5, 3, 2, 2, 5, 6, 5, 1,
        1, 6, 2, 6, 4, 4, 2
    ];

    private static readonly byte[] SyncSignatures =
        [1, 18, 40, 33, 4, 9, 16];

    /// <summary>Encode a supplied 28-bit pattern into modulated and direct-channel levels.</summary>
    public static BluRayRecordingFrameResult Encode(
        ReadOnlySpan<byte> eccFrame,
        int frameWithinAddressUnit,
        ReadOnlySpan<byte> dcControlBits,
        bool precedingFrameUsedTermination = false,
        byte initialChannelLevel = 0)
    {
        byte[] sync = CreateFrameSync(frameWithinAddressUnit, precedingFrameUsedTermination);
        // The last sync bit goes to the modulator with the data bits, because the modulated data
        // follows the sync directly in the channel.
        BluRay17PpResult modulated = BluRay17PpEncoder.Encode(CreateDataBits(eccFrame, dcControlBits), sync[^1]);
        // The sync occupies channel indexes 0 to 29 and the modulation bits are copied in from
        // index 30.
        byte[] channel = new byte[ChannelBitsPerFrame];
        sync.CopyTo(channel, 0);
        modulated.ModulationBits.CopyTo(channel, sync.Length);
        return new(channel, BluRay17PpEncoder.ToChannelLevels(channel, initialChannelLevel), modulated.UsedTermination);
    }

    /// <summary>Insert one dc-control bit after the first 25 ECC bits and after every following 45 ECC bits.</summary>
    public static byte[] CreateDataBits(ReadOnlySpan<byte> eccFrame, ReadOnlySpan<byte> dcControlBits)
    {
        if (eccFrame.Length != BluRayEccEncoder.EccBytesPerFrame)
        {
            throw new ArgumentException("A recording frame starts with 155 ECC bytes.", nameof(eccFrame));
        }

        if (dcControlBits.Length != DcControlBitsPerFrame)
        {
            throw new ArgumentException("Supply exactly 28 dc-control bits.", nameof(dcControlBits));
        }

        foreach (byte bit in dcControlBits)
        {
            if (bit > 1)
            {
                throw new ArgumentException("dc-control bits must be 0 or 1.", nameof(dcControlBits));
            }
        }

        var output = new byte[ModulatedDataBitsPerFrame];
        int byteOffset = 0;
        int outputOffset = 0;
        // 25 + 27 × 45 = 1,240 ECC bits, exactly 155 × 8, plus one dc bit closing each of the 28
        // segments gives the 1,268 output bits.
        for (int segment = 0; segment < DcControlBitsPerFrame; segment++)
        {
            int length = segment == 0 ? 25 : 45;
            for (int bitOffset = 0; bitOffset < length; bitOffset++)
            {
                // Bits are read most significant first: byteOffset 9 reads byte 1, shifted right
                // by 6.
                output[outputOffset++] = (byte)((eccFrame[byteOffset / 8] >> (7 - (byteOffset % 8))) & 1);
                byteOffset++;
            }
            output[outputOffset++] = dcControlBits[segment];
        }
        return output;
    }

    /// <summary>Create the 30-bit frame sync for frames 0 through 30 of an address unit.</summary>
    public static byte[] CreateFrameSync(int frameWithinAddressUnit, bool precedingFrameUsedTermination = false)
    {
        if (frameWithinAddressUnit is < 0 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(frameWithinAddressUnit));
        }

        const uint constantPrefix = 0x280402;
        const uint terminationFlag = 0x800000;
        // After the 6-bit shift the flag sits in bit 29, the first emitted sync bit; the signature
        // fills the low 6 bits.
        uint packed = ((constantPrefix | (precedingFrameUsedTermination ? terminationFlag : 0)) << 6)
            | SyncSignatures[SyncSequence[frameWithinAddressUnit]];
        var output = new byte[30];
        for (int index = 0; index < output.Length; index++)
        {
            // Index 0 takes bit 29, so the 30-bit value is emitted most significant bit first.
            output[index] = (byte)((packed >> (29 - index)) & 1);
        }
        return output;
    }
}
