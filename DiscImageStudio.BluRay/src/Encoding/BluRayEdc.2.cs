using System.Buffers.Binary;

namespace DiscImageStudio.BluRay.Encoding;

/// <summary>
/// Computes BD EDC over a complete 2,048-byte user-data frame with the
/// generator polynomial 0x80000011, shifting most significant bit first.
/// A 256-entry table lets the register consume one byte per step.
/// </summary>
public static class BluRayEdc
{
    public const int UserDataBytes = 2048;
    public const int DataFrameBytes = 2052;

    private const uint Polynomial = 0x8000_0011;

    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint register = 0;
        // Table lookup on the top register byte XOR the incoming byte, then shifting by 8, equals
        // eight serial steps.
        foreach (byte bit in data)
            register = (register << 8) ^ Table[(int)((register >> 24) ^ bit)];
        return register;
    }

    public static void WriteDataFrame(ReadOnlySpan<byte> userData, Span<byte> destination)
    {
        if (userData.Length != UserDataBytes)
            throw new ArgumentException(
                "A BD user-data frame contains exactly 2048 bytes.", nameof(userData));
        if (destination.Length != DataFrameBytes)
            throw new ArgumentException(
                "A BD data frame contains exactly 2052 bytes.", nameof(destination));

        uint edc = Compute(userData);
        // The EDC is appended big-endian after the 2048 user bytes, filling the 2052-byte frame.
        userData.CopyTo(destination);
        BinaryPrimitives.WriteUInt32BigEndian(
            destination.Slice(UserDataBytes), edc);
    }

    /// <remarks>
    /// Each entry precomputes the eight shift/XOR steps the serial algorithm
    /// would perform for one incoming byte.
    /// </remarks>
    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint value = 0; value < table.Length; ++value)
        {
            uint reg = value << 24;
            for (int bit = 0; bit < 8; ++bit)
                reg = (reg << 1) ^ ((reg & 0x8000_0000) != 0 ? 0x8000_0011 : 0);
            table[value] = reg;
        }
        return table;
    }
}
