/*
 * Generates a per-sector scrambling byte sequence from a 16-bit shift register and XORs it over
 * data. Only bits 5 through 19 of the sector number seed the register, so all 32 sectors of an
 * aligned group share one mask. Applying Transform twice with the same sector restores the input.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>BD scrambler: x^16+x^15+x^13+x^4+1, initialized from physical sector bits 5 through 19.</summary>
public static class BluRayScrambler
{
    public static byte[] CreateMask(uint physicalSectorNumber, int length = BluRayEdc.DataFrameBytes)
    {
        if (length is < 0 or > BluRayEdc.DataFrameBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        var output = new byte[length];
        FillMask(physicalSectorNumber, output);
        return output;
    }

    /// <summary>Fill any requested byte count; the caller must keep the complete frame within one sector.</summary>
    public static void FillMask(uint physicalSectorNumber, Span<byte> destination)
    {
        if (destination.Length > BluRayEdc.DataFrameBytes)
        {
            throw new ArgumentException("A scrambling sequence cannot exceed one 2052-byte data frame.",
                nameof(destination));
        }

        // The set top bit keeps the seed nonzero; sectors 32 through 63 all seed 0x8001.
        ushort register = unchecked((ushort)(0x8000 | ((physicalSectorNumber >> 5) & 0x7FFF)));
        for (int index = 0; index < destination.Length; index++)
        {
            // Each byte is the register's low 8 bits before it steps eight times.
            destination[index] = unchecked((byte)register);
            for (int bit = 0; bit < 8; bit++)
            {
                int next = ((register >> 15) ^ (register >> 14) ^ (register >> 12) ^ (register >> 3)) & 1;
                register = unchecked((ushort)((register << 1) | next));
            }
        }
    }

    public static void Transform(Span<byte> data, uint physicalSectorNumber)
    {
        if (data.Length > BluRayEdc.DataFrameBytes)
        {
            throw new ArgumentException("Transform one data frame at a time.", nameof(data));
        }

        // The buffer always holds a full frame, but only the prefix matching data is filled and
        // used.
        Span<byte> mask = stackalloc byte[BluRayEdc.DataFrameBytes];
        FillMask(physicalSectorNumber, mask[..data.Length]);
        for (int index = 0; index < data.Length; index++)
        {
            data[index] ^= mask[index];
        }
    }
}
