namespace DiscImageStudio.BluRay.Encoding;

/// <summary>GF(256) Reed-Solomon systematic encoder for the BD ECC code.</summary>
public static class BluRayReedSolomon
{
    /// <summary>
    /// Writes the parity of a systematic codeword: the remainder of message·x^p divided by the
    /// generator, where p is 4 (address units) or 32 (LDC and BIS). Message symbol 0 is the
    /// highest-degree coefficient, and the parity follows the message in the codeword.
    /// </summary>
    internal static void Encode(ReadOnlySpan<byte> message, Span<byte> parity)
    {
        byte[] generator = parity.Length switch
        {
            4 => Generator4,
            32 => Generator32,
            _ => throw new ArgumentException("BD parity is 4 or 32 bytes long.", nameof(parity)),
        };
        // A codeword over GF(256) holds at most 255 symbols.
        if (message.Length + parity.Length > 255)
            throw new ArgumentException("A GF(256) codeword holds at most 255 symbols.", nameof(message));

        // Polynomial division as a shift register: parity[0] is the highest remainder term.
        parity.Clear();
        foreach (byte symbol in message)
        {
            byte feedback = (byte)(symbol ^ parity[0]);
            parity[1..].CopyTo(parity);
            parity[^1] = 0;
            if (feedback == 0)
                continue;
            // generator[0] is the monic leading 1, whose product cancels the term shifted out.
            for (int index = 0; index < parity.Length; index++)
                parity[index] ^= Multiply(feedback, generator[index + 1]);
        }
    }

    private static byte Multiply(byte left, byte right)
    {
        if (left == 0 || right == 0)
        {
            return 0;
        }
        // The exponent table has 510 entries, so two logarithms of up to 254 each never overflow
        // it.
        return Exponents[Logarithms[left] + Logarithms[right]];
    }

    private static byte[] BuildGenerator(int degree)
    {
        var generator = new byte[] { 1 };
        for (int root = 0; root < degree; root++)
        {
            var next = new byte[generator.Length + 1];
            for (int index = 0; index < generator.Length; index++)
            {
                next[index] ^= generator[index];
                // Multiplies by (x + α^root); the generator has roots α^0 through α^(degree-1).
                next[index + 1] ^= Multiply(generator[index], Exponents[root]);
            }
            generator = next;
        }
        return generator;
    }

    private static byte[] BuildExponents()
    {
        byte[] exponents = new byte[510];
        int value = 1;
        for (int exponent = 0; exponent < 255; exponent++)
        {
            exponents[exponent] = (byte)value;
            value <<= 1;
            // Reduces by the field polynomial 0x11D once the value passes eight bits.
            if ((value & 0x100) != 0)
            {
                value ^= 0x11D;
            }
        }
        // The table is repeated so sums of logarithms need no modulo 255.
        for (int exponent = 255; exponent < exponents.Length; exponent++)
        {
            exponents[exponent] = exponents[exponent - 255];
        }
        return exponents;
    }

    private static byte[] BuildLogarithms()
    {
        byte[] logarithms = new byte[256];
        for (int exponent = 0; exponent < 255; exponent++)
        {
            logarithms[Exponents[exponent]] = (byte)exponent;
        }
        return logarithms;
    }

    /// <summary>
    /// The order of these fields matters: Logarithms reads Exponents, and the generators call
    /// Multiply, so each must be built after the ones it uses.
    /// </summary>
    private static readonly byte[] Exponents = BuildExponents();
    private static readonly byte[] Logarithms = BuildLogarithms();
    private static readonly byte[] Generator4 = BuildGenerator(4);
    private static readonly byte[] Generator32 = BuildGenerator(32);
}
