/*
 * Turns luminance into one of two payload bytes, and swaps the two when Invert is set. Map
 * classifies a single value through BinaryGrayscale's level index. MapLuminances rewrites a whole
 * buffer in place using a fixed threshold of 128.
 */
using System.Numerics;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

/// <summary>
/// Maps luminance directly to two payload byte patterns, one for dark and
/// one for light values.
/// </summary>
public sealed class BluRayRunLengthMapping : IBluRayLuminanceMapping
{
    // Payload bytes for the 3 T and 6 T run patterns.
    public const byte ThreeTByte = 0xAA;
    public const byte SixTByte = 0x44;

    public BluRayRunLengthMapping(bool invert = false) => Invert = invert;

    public bool Invert { get; }

    public byte Map(byte luminance, BluRayPayloadBytePosition position)
    {
        var black = BinaryGrayscale.GetLevelIndex(luminance) == 0;
        if (Invert)
            black = !black;
        return black ? ThreeTByte : SixTByte;
    }

    internal void MapLuminances(Span<byte> luminances)
    {
        // Swapping the two outputs once here replaces an inversion test for every byte.
        var black = Invert ? SixTByte : ThreeTByte;
        var white = Invert ? ThreeTByte : SixTByte;
        var index = 0;

        if (Vector.IsHardwareAccelerated)
        {
            var threshold = new Vector<byte>(128);
            var blackValue = new Vector<byte>(black);
            var whiteValue = new Vector<byte>(white);
            // Whole vectors are processed while at least Vector<byte>.Count bytes remain; a buffer
            // shorter than one vector goes straight to the scalar loop.
            for (; index <= luminances.Length - Vector<byte>.Count; index += Vector<byte>.Count)
            {
                var source = new Vector<byte>(luminances.Slice(index));
                var mapped = Vector.ConditionalSelect(Vector.LessThan(source, threshold), blackValue, whiteValue);
                mapped.CopyTo(luminances.Slice(index));
            }
        }

        // Handles the remaining tail; for example, 127 becomes the black byte and 128 the white
        // one.
        for (; index < luminances.Length; index++)
            luminances[index] = luminances[index] < 128 ? black : white;
    }
}
