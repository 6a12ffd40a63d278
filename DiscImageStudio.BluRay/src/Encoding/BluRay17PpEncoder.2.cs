/*
 * Turns data bits, stored one per byte as 0 or 1, into 17PP modulation bits, and separately into
 * NRZI channel levels. Encode walks the data and asks ConvertNext for a codeword based on the next
 * two to eight bits and the last emitted modulation bit. It writes three modulation bits for every
 * two data bits, replacing one six-bit pattern when the codeword after it would begin 010.
 * ToChannelLevels then toggles the level on each 1.
 */
namespace DiscImageStudio.BluRay.Encoding;

public sealed record BluRay17PpResult(byte[] ModulationBits, bool UsedTermination)
{
    public byte LastModulationBit => ModulationBits.Length == 0 ? (byte)0 : ModulationBits[^1];
}

public static class BluRay17PpEncoder
{
    private readonly record struct Codeword(int DataLength, int ChannelValue, bool IsTerminating);

    /// <summary>Converts pairs of data bits to 17PP modulation bits.</summary>
    public static BluRay17PpResult Encode(
        ReadOnlySpan<byte> dataBits, byte previousModulationBit = 0)
    {
        if ((dataBits.Length & 1) != 0)
            throw new ArgumentException("17PP consumes complete pairs of data bits.",
                                        nameof(dataBits));
        if (previousModulationBit > 1)
            throw new ArgumentOutOfRangeException(nameof(previousModulationBit));
        foreach (byte bit in dataBits)
        {
            if (bit > 1)
                throw new ArgumentException("Data bits must be represented as 0 or 1.",
                                            nameof(dataBits));
        }

        // Every codeword emits three modulation bits for each two data bits.
        byte[] modulationBits = new byte[checked(dataBits.Length / 2 * 3)];
        int dataOffset = 0;
        int modulationOffset = 0;
        bool usedTermination = false;

        while (dataOffset < dataBits.Length)
        {
            Codeword word;

            // With at least 8 bits left, data 110111 followed by a codeword that would start 010
            // takes the fixed nine-bit codeword 001000000; the lookahead converts as if the
            // previous bit were 1.
            if (dataBits.Length - dataOffset >= 8 &&
                ReadBits(dataBits.Slice(dataOffset, 6)) == 0b110111 &&
                BeginsWith010(ConvertNext(dataBits.Slice(dataOffset + 6), 1)))
            {
                word = new Codeword(6, 0b001000000, false);
            }
            else
            {
                word = ConvertNext(dataBits.Slice(dataOffset), previousModulationBit);
            }

            // Writes the codeword most significant bit first over DataLength/2·3 bits, e.g. value
            // 0b10 for two data bits becomes 0,1,0.
            for (int i = word.DataLength / 2 * 3 - 1; i >= 0; --i)
            {
                modulationBits[modulationOffset++] =
                    (byte)((word.ChannelValue >> i) & 1);
            }
            // The last emitted bit decides ConvertNext's choice for data 11 next time, and
            // usedTermination ends up reflecting only the final codeword.
            previousModulationBit = modulationBits[modulationOffset - 1];
            dataOffset += word.DataLength;
            usedTermination = word.IsTerminating;
        }

        return new BluRay17PpResult(modulationBits, usedTermination);
    }

    /// <summary>Converts modulation toggles to channel levels.</summary>
    public static byte[] ToChannelLevels(
        ReadOnlySpan<byte> modulationBits, byte initialLevel = 0)
    {
        if (initialLevel > 1)
            throw new ArgumentOutOfRangeException(nameof(initialLevel));

        byte[] levels = new byte[modulationBits.Length];
        byte level = initialLevel;
        for (int i = 0; i < levels.Length; ++i)
        {
            if (modulationBits[i] > 1)
                throw new ArgumentException(
                    "Modulation bits must be represented as 0 or 1.", nameof(modulationBits));
            // Each 1 toggles the level, e.g. initial level 0 with bits 0,1,0,1 gives 0,1,1,0.
            level ^= modulationBits[i];
            levels[i] = level;
        }
        return levels;
    }

    /// <summary>
    /// Needs at least two bits. Pairs 01, 10 and 11 take two data bits, and 00 followed by a
    /// nonzero pair takes four. 0000 takes six, or eight when the third pair is 00 or 10 and a
    /// fourth pair 00 follows. A lone 00 or 0000 at the end of the data gets a terminating
    /// codeword.
    /// </summary>
    private static Codeword ConvertNext(ReadOnlySpan<byte> bits, byte previous)
    {
        int first = ReadBits(bits.Slice(0, 2));
        if (first == 1) return new Codeword(2, 0b10, false);
        if (first == 2) return new Codeword(2, 0b01, false);
        // Data 11 gives 000 after a 1 and 101 otherwise.
        if (first == 3) return new Codeword(2, previous == 1 ? 0b000 : 0b101, false);
        if (bits.Length == 2) return new Codeword(2, 0b000, true);

        int second = ReadBits(bits.Slice(2, 2));
        if (second == 1) return new Codeword(4, 0b0100, false);
        if (second == 2) return new Codeword(4, 0b010000, false);
        if (second == 3) return new Codeword(4, 0b010100, false);
        if (bits.Length == 4) return new Codeword(4, 0b010100, true);

        int third = ReadBits(bits.Slice(4, 2));
        if (bits.Length >= 8 && ReadBits(bits.Slice(6, 2)) == 0)
        {
            if (third == 0) return new Codeword(8, 0b010100100100, false);
            if (third == 2) return new Codeword(8, 0b000100100100, false);
        }

        return third switch
        {
            0 => new Codeword(6, 0b010100000, false),
            1 => new Codeword(6, 0b010100100, false),
            2 => new Codeword(6, 0b000100000, false),
            _ => new Codeword(6, 0b000100100, false),
        };
    }

    private static bool BeginsWith010(Codeword word)
    {
        // Shifts off all but the top three of the codeword's DataLength/2·3 bits, e.g. 0b10 for
        // two data bits gives 010.
        int threeBits = word.ChannelValue >> (word.DataLength / 2 * 3 - 3);
        return threeBits == 0b010;
    }

    private static int ReadBits(ReadOnlySpan<byte> bits)
    {
        int result = 0;
        // Packs bits most significant first, e.g. 1,1,0 gives 6.
        foreach (byte bit in bits) result = (result << 1) | bit;
        return result;
    }
}
