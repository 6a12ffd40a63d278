using System.Buffers.Binary;

namespace DiscImageStudio.BluRay.Encoding;

/// <summary>The LDC and BIS halves of one ECC cluster, which <see cref="Encode"/> interleaves.</summary>
public static partial class BluRayEccEncoder
{
    private const int LdcColumns = 152;
    private const int LdcCodewords = 304;
    private const int LdcDataSymbols = 216;
    private const int LdcParitySymbols = 32;
    private const int AddressUnits = 16;
    private const int BisCodewords = 24;
    private const int BisDataSymbols = 30;
    private const int BisSymbols = 62;

    /// <summary>
    /// LDC: 32 scrambled data frames (2048 user bytes + EDC) make 304 codewords of 216 bytes, each
    /// with 32 RS(248,216,33) parity bytes, in 496 rows of 152 bytes.
    /// </summary>
    private static byte[] EncodeLdcCluster(ReadOnlySpan<byte> userData, uint firstPhysicalSectorNumber)
    {
        ValidatePsn(firstPhysicalSectorNumber);
        if (userData.Length != PayloadBytes)
            throw new ArgumentException("An ECC cluster encodes exactly 65536 user bytes.", nameof(userData));

        // 32 × 2052 = 65,664 = 304 × 216: the data frames, back to back, are the codeword data.
        byte[] block = new byte[SectorsPerCluster * BluRayEdc.DataFrameBytes];
        for (int sector = 0; sector < SectorsPerCluster; sector++)
        {
            Span<byte> frame = block.AsSpan(sector * BluRayEdc.DataFrameBytes, BluRayEdc.DataFrameBytes);
            BluRayEdc.WriteDataFrame(userData.Slice(sector * BluRayEdc.UserDataBytes, BluRayEdc.UserDataBytes), frame);
            // The EDC is scrambled with the user bytes.
            BluRayScrambler.Transform(frame, firstPhysicalSectorNumber + (uint)sector);
        }

        byte[] ldc = new byte[LdcClusterBytes];
        Span<byte> parity = stackalloc byte[LdcParitySymbols];
        for (int codeword = 0; codeword < LdcCodewords; codeword++)
        {
            ReadOnlySpan<byte> data = block.AsSpan(codeword * LdcDataSymbols, LdcDataSymbols);
            BluRayReedSolomon.Encode(data, parity);
            for (int symbol = 0; symbol < LdcDataSymbols + LdcParitySymbols; symbol++)
            {
                // The inverse of BluRayImagePayloadMapping's payload map: symbol i of codeword k
                // sits in row 2i + k % 2 at column (k / 2 − 3i) mod 152, so parity fills rows
                // 432..495.
                int row = 2 * symbol + codeword % 2;
                int column = (codeword / 2 + LdcColumns - symbol * 3 % LdcColumns) % LdcColumns;
                ldc[row * LdcColumns + column] = symbol < LdcDataSymbols ? data[symbol] : parity[symbol - LdcDataSymbols];
            }
        }
        return ldc;
    }

    /// <summary>
    /// BIS: 16 address units and 576 user-control bytes in 24 RS(62,30,33) codewords, as 496
    /// rows of 3 bytes. Empty flags or control data mean zeros.
    /// </summary>
    private static byte[] EncodeBisCluster(uint firstPhysicalSectorNumber, ReadOnlySpan<byte> addressFlags, ReadOnlySpan<byte> userControlData)
    {
        ValidatePsn(firstPhysicalSectorNumber);
        if (!addressFlags.IsEmpty && addressFlags.Length != AddressUnits)
            throw new ArgumentException("Address flags hold one byte per address unit (16).", nameof(addressFlags));
        if (!userControlData.IsEmpty && userControlData.Length != UserControlBytes)
            throw new ArgumentException("User control data holds exactly 576 bytes.", nameof(userControlData));

        // Each address unit spans 31 recording frames, that is 93 BIS bytes: its 9 address bytes
        // first, then 36 user-control bytes, then 48 parity bytes. Information byte n
        // (counted over the units) is symbol n / 24 of codeword n % 24; parity byte m likewise is
        // symbol 30 + m / 24 of codeword m % 24.
        byte[] codewords = new byte[BisCodewords * BisSymbols];
        Span<byte> unit = stackalloc byte[9];
        for (int index = 0; index < AddressUnits; index++)
        {
            // The address is the AUN: the PSN of the unit's first sector pair, so bits 4..1
            // number the unit within the cluster. Then the flag byte and RS(9,5,5) parity.
            BinaryPrimitives.WriteUInt32BigEndian(unit, firstPhysicalSectorNumber + 2u * (uint)index);
            unit[4] = addressFlags.IsEmpty ? (byte)0 : addressFlags[index];
            BluRayReedSolomon.Encode(unit[..5], unit[5..]);
            for (int unitByte = 0; unitByte < 45; unitByte++)
            {
                byte value = unitByte < 9 ? unit[unitByte]
                    : userControlData.IsEmpty ? (byte)0 : userControlData[index * 36 + unitByte - 9];
                codewords[BisSymbolIndex(index * 93 + unitByte)] = value;
            }
        }

        for (int codeword = 0; codeword < BisCodewords; codeword++)
        {
            Span<byte> symbols = codewords.AsSpan(codeword * BisSymbols, BisSymbols);
            BluRayReedSolomon.Encode(symbols[..BisDataSymbols], symbols[BisDataSymbols..]);
        }

        byte[] bis = new byte[BisClusterBytes];
        for (int position = 0; position < bis.Length; position++)
            bis[position] = codewords[BisSymbolIndex(position)];
        return bis;
    }

    /// <summary>Index into the 24 × 62 codeword array of BIS byte <c>frame * 3 + lane</c>.</summary>
    private static int BisSymbolIndex(int position)
    {
        int unitByte = position % 93;
        bool information = unitByte < 45;
        int serial = information ? position / 93 * 45 + unitByte : position / 93 * 48 + unitByte - 45;
        return serial % BisCodewords * BisSymbols + (information ? 0 : BisDataSymbols) + serial / BisCodewords;
    }
}
