/*
 * Computes the 32-bit EDC of a byte span as an MSB-first CRC with polynomial 0x80000011, a zero
 * initial register and no final inversion, using a 256-entry table built once when the type loads.
 * It then packs 2048 user bytes plus that EDC into a 2052-byte data frame. Empty input yields 0.
 */
using System.Buffers.Binary;

namespace DiscImageStudio.BluRay.Encoding;

/// <summary>32-bit Blu-ray data-frame EDC.</summary>
public static class BluRayEdc
{
    public const int UserDataBytes = 2048;
    public const int DataFrameBytes = 2052;
    private const uint Polynomial = 0x80000011;
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint register = 0;
        foreach (byte currentByte in data)
            register = (register << 8) ^ Table[(int)(register >> 24) ^ currentByte];
        return register;
    }

    /// <summary>Copies the user data into a data frame and appends its big-endian EDC.</summary>
    public static void WriteDataFrame(ReadOnlySpan<byte> userData, Span<byte> destination)
    {
        if (userData.Length != UserDataBytes)
            throw new ArgumentException("A BD user-data frame contains exactly 2048 bytes.", nameof(userData));
        if (destination.Length != DataFrameBytes)
            throw new ArgumentException("A BD data frame contains exactly 2052 bytes.", nameof(destination));
        uint edc = Compute(userData);
        userData.CopyTo(destination);
        // The EDC fills the last four bytes, most significant byte first.
        BinaryPrimitives.WriteUInt32BigEndian(destination[UserDataBytes..], edc);
    }

    private static uint[] BuildTable()
    {
        var values = new uint[256];
        for (uint n = 0; n < values.Length; n++)
        {
            // Each entry is the remainder left after the byte, placed in the top eight bits, is
            // divided bit by bit by the polynomial.
            uint remainder = n << 24;
            for (int bit = 0; bit < 8; bit++)
                remainder = (remainder << 1) ^ ((remainder & 0x8000_0000) == 0 ? 0u : Polynomial);
            values[n] = remainder;
        }
        return values;
    }
}
