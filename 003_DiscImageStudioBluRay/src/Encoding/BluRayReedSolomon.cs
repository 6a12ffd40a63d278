namespace DiscImageStudio.BluRay.Encoding;

/// <summary>GF(256) Reed-Solomon systematic encoder for the BD ECC code.</summary>
public static class BluRayReedSolomon
{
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
