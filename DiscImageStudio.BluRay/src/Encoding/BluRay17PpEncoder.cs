namespace DiscImageStudio.BluRay.Encoding;

/// <summary>
/// Result of 17PP encoding before NRZI conversion.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ModulationBits"/> is the 17PP modulation output (before NRZI conversion).
/// Useful for test vector comparison against reference implementations.
/// </para>
/// <para>
/// The output is exactly 1.5 channel bits per data bit.
/// </para>
/// </remarks>
/// <param name="ModulationBits">17PP modulation output bits.</param>
/// <param name="UsedTermination">True if a terminating code (2→0 or 4→20) was selected.</param>
public sealed record BluRay17PpResult(byte[] ModulationBits, bool UsedTermination)
{
    /// <summary>Last modulation output bit (0 or 1), or 0 if no bits were produced.</summary>
    public byte LastModulationBit => ModulationBits.Length > 0 ? ModulationBits[^1] : (byte)0;
}

/// <summary>
/// BD-ROM 17PP modulation encoder with NRZI level conversion.
/// </summary>
/// <remarks>
/// <para>
/// The modulator converts user data bits into modulation bits suitable for NRZI level
/// output. It selects codewords by looking ahead in the data, applying terminating
/// codewords at stream boundaries.
/// </para>
/// <para>
/// The look-ahead searches:
/// </para>
/// <list type="bullet">
///   <item>6→64 — when the data is 110111 and the following codeword begins with 010</item>
///   <item>2→2, 2→1, 2→0 or 2→5 — general case</item>
///   <item>4→4, 4→16, 4→20 — general case</item>
///   <item>8→1316 or 8→292 — when the last two of eight data bits are 00</item>
///   <item>6→160, 6→164, 6→32, 6→36 — remaining cases</item>
/// </list>
/// <para>
/// Terminating codes:
/// </para>
/// <list type="bullet">
///   <item>2→0 (L0L1=00) — terminates when 2 bits remain</item>
///   <item>4→20 (L0..L3=0000) — terminates when 4 bits remain</item>
/// </list>
/// </remarks>
/// <seealso cref="BluRay17PpResult"/>
public static class BluRay17PpEncoder
{
    /// <summary>
    /// Encode data bits using 17PP modulation.
    /// </summary>
    /// <param name="dataBits">Input data bits (0 or 1).</param>
    /// <returns>17PP encoding result with modulation bits.</returns>
    /// <exception cref="ArgumentException">Data length is odd, or contains invalid bit values.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Previous modulation bit is not 0 or 1.</exception>
    public static BluRay17PpResult Encode(ReadOnlySpan<byte> dataBits, byte previousModulationBit = 0)
    {
        // Each pair of data bits becomes three channel bits. Even length also keeps every slice in
        // ConvertNext in range.
        if ((dataBits.Length & 1) != 0)
            throw new ArgumentException("17PP consumes complete pairs of data bits.", nameof(dataBits));
        if (previousModulationBit > 1)
            throw new ArgumentOutOfRangeException(nameof(previousModulationBit));
        foreach (byte bit in dataBits)
            if (bit > 1)
                throw new ArgumentException("Data bits must be represented as 0 or 1.", nameof(dataBits));

        // For example, 8 data bits give 12 channel bits. The division comes first, and checked
        // traps any remaining overflow.
        byte[] output = new byte[checked(dataBits.Length / 2 * 3)];
        int input = 0, position = 0;
        bool terminated = false;
        while (input < dataBits.Length)
        {
            Codeword word;
            // 55 is 110111. At least 8 bits are needed so a following codeword exists, and that
            // codeword is tested with previous bit 1.
            if (dataBits.Length - input >= 8 && ReadBits(dataBits.Slice(input, 6)) == 55 && BeginsWith010(ConvertNext(dataBits.Slice(input + 6), 1)))
                word = new(6, 64, false);
            else
                word = ConvertNext(dataBits.Slice(input), previousModulationBit);

            // For example, 6 data bits give 9 channel bits.
            int channelBits = word.DataLength / 2 * 3;
            for (int i = channelBits - 1; i >= 0; i--)
                output[position++] = (byte)((word.ChannelValue >> i) & 1);
            // Carried forward so that 11 can choose 000 or 101.
            previousModulationBit = output[position - 1];
            input += word.DataLength;
            // Overwritten on every step, so only the final codeword decides the result.
            terminated = word.IsTerminating;
        }
        return new(output, terminated);
    }

    /// <summary>
    /// Convert modulation bits to output channel levels.
    /// </summary>
    /// <param name="modulationBits">Modulation bits (0 or 1).</param>
    /// <param name="initialLevel">Initial channel level (0 or 1).</param>
    /// <returns>Output channel levels (0 or 1).</returns>
    /// <exception cref="ArgumentOutOfRangeException">Initial level is not 0 or 1.</exception>
    /// <exception cref="ArgumentException">Modulation bits contain invalid values.</exception>
    /// <remarks>
    /// <para>
    /// NRZI conversion: input "1" toggles the output level, input "0" holds the current level.
    /// </para>
    /// </remarks>
    public static byte[] ToChannelLevels(ReadOnlySpan<byte> modulationBits, byte initialLevel = 0)
    {
        if (initialLevel > 1) throw new ArgumentOutOfRangeException(nameof(initialLevel));
        byte[] levels = new byte[modulationBits.Length];
        byte current = initialLevel;
        for (int i = 0; i < levels.Length; i++)
        {
            if (modulationBits[i] > 1) throw new ArgumentException("Modulation bits must be represented as 0 or 1.", nameof(modulationBits));
            current ^= modulationBits[i];
            levels[i] = current;
        }
        return levels;
    }

    /// <summary>
    /// Select the next codeword for the data bits, applying terminating codes.
    /// </summary>
    private static Codeword ConvertNext(ReadOnlySpan<byte> bits, byte previous)
    {
        int first = ReadBits(bits[..2]);
        if (first == 1) return new(2, 2, false);
        if (first == 2) return new(2, 1, false);
        // After a channel 1, emitting 101 would put two ones next to each other, so 000 is used
        // instead.
        if (first == 3) return new(2, previous == 1 ? 0 : 5, false);
        // Data 00 with nothing after it takes the terminating 2→0 code.
        if (bits.Length == 2) return new(2, 0, true);

        int second = ReadBits(bits.Slice(2, 2));
        if (second == 1) return new(4, 4, false);
        if (second == 2) return new(4, 16, false);
        if (second == 3) return new(4, 20, false);
        // Data 0000 with nothing after it takes the terminating 4→20 code.
        if (bits.Length == 4) return new(4, 20, true);

        int third = ReadBits(bits.Slice(4, 2));
        // The 8-bit codes apply only when the last two of the eight bits are 00 and the third pair
        // is 00 or 10.
        if (bits.Length >= 8 && ReadBits(bits.Slice(6, 2)) == 0)
        {
            if (third == 0) return new(8, 1316, false);
            if (third == 2) return new(8, 292, false);
        }
        return third switch { 0 => new(6, 160, false), 1 => new(6, 164, false), 2 => new(6, 32, false), _ => new(6, 36, false) };
    }

    /// <summary>Check if a codeword's output sequence begins with "010".</summary>
    private static bool BeginsWith010(Codeword word)
    {
        int channelBits = word.DataLength / 2 * 3;
        // Tests the top three of the codeword's channel bits against 010.
        return word.ChannelValue >> (channelBits - 3) == 2;
    }

    /// <summary>Read bits from a span, MSB first, as an unsigned integer.</summary>
    private static int ReadBits(ReadOnlySpan<byte> bits)
    {
        int value = 0;
        // MSB first: [1,1,0,1,1,1] gives 55.
        foreach (byte bit in bits) value = (value << 1) | bit;
        return value;
    }

    /// <summary>
    /// A single 17PP codeword mapping a data bit sequence to a channel bit pattern.
    /// </summary>
    /// <param name="DataLength">Number of input data bits consumed (2, 4, 6, or 8).</param>
    /// <param name="ChannelValue">Output channel bits as an integer (MSB first).</param>
    /// <param name="IsTerminating">True if this codeword signals end of stream.</param>
    private readonly record struct Codeword(int DataLength, int ChannelValue, bool IsTerminating);
}
