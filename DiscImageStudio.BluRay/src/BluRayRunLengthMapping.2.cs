/*
 * Turns luminance values into one of two payload bytes: ThreeTByte for the dark level and SixTByte
 * for the light level, swapped when Invert is set. Map handles one byte through BinaryGrayscale's
 * level index. MapLuminances rewrites a whole buffer in place using a fixed threshold of 128.
 */
using System.Numerics;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

/// <summary>
/// Maps the binary grayscale thumbnail to one of two byte values: 170 for the
/// dark level and 68 for the light level, swapped when inverted.
/// </summary>
public sealed class BluRayRunLengthMapping : IBluRayLuminanceMapping
{
    public const byte ThreeTByte = 0b1010_1010;
    public const byte SixTByte = 0b0100_0100;

    public BluRayRunLengthMapping(bool invert = false) => Invert = invert;
    public bool Invert { get; }

    public byte Map(byte luminance, BluRayPayloadBytePosition position)
    {
        // Level index 0 selects ThreeTByte before any inversion is applied.
        var useThreeT = BinaryGrayscale.GetLevelIndex(luminance) == 0;
        if (Invert) useThreeT = !useThreeT;
        return useThreeT ? ThreeTByte : SixTByte;
    }

    internal void MapLuminances(Span<byte> luminances)
    {
        // The swap is resolved once here, so neither loop checks Invert.
        var threeT = Invert ? SixTByte : ThreeTByte;
        var sixT = Invert ? ThreeTByte : SixTByte;
        var index = 0;
        // The vector loop covers whole blocks and the scalar loop finishes the remainder. With 32
        // lanes and 70 bytes, for example, 64 bytes are vectorized and 6 are handled one at a
        // time.
        if (Vector.IsHardwareAccelerated)
        {
            var threshold = new Vector<byte>(128);
            var three = new Vector<byte>(threeT);
            var six = new Vector<byte>(sixT);
            for (; index <= luminances.Length - Vector<byte>.Count; index += Vector<byte>.Count)
            {
                var values = new Vector<byte>(luminances[index..]);
                Vector.ConditionalSelect(Vector.LessThan(values, threshold), three, six)
                    .CopyTo(luminances[index..]);
            }
        }
        for (; index < luminances.Length; index++)
            luminances[index] = luminances[index] < 128 ? threeT : sixT;
    }
}
