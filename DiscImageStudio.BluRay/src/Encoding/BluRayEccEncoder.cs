/*
 * Builds the 76,880-byte ECC block for one 32-sector cluster by interleaving the LDC and BIS
 * clusters that EncodeLdcCluster and EncodeBisCluster produce from the same starting PSN. Each of
 * the 496 frames holds four 38-byte LDC lanes, with one BIS byte after each of the first three
 * lanes, which gives 152 + 3 = 155 bytes per frame.
 */
using System.Buffers.Binary;

namespace DiscImageStudio.BluRay.Encoding;

/// <summary>BD-ROM ECC encoder for one 64 KiB aligned data cluster.</summary>
public static partial class BluRayEccEncoder
{
    public const int SectorsPerCluster = 32;
    public const int PayloadBytes = 65_536;
    public const int RecordingFrames = 496;
    public const int EccBytesPerFrame = 155;
    public const int EccClusterBytes = 76_880;
    public const int LdcClusterBytes = 75_392;
    public const int BisClusterBytes = 1_488;
    public const int UserControlBytes = 576;

    public static byte[] Encode(ReadOnlySpan<byte> userData, uint firstPhysicalSectorNumber,
        ReadOnlySpan<byte> addressFlags = default, ReadOnlySpan<byte> userControlData = default)
    {
        byte[] ldc = EncodeLdcCluster(userData, firstPhysicalSectorNumber);
        byte[] bis = EncodeBisCluster(firstPhysicalSectorNumber, addressFlags, userControlData);
        byte[] encoded = new byte[EccClusterBytes];
        for (int frame = 0; frame < RecordingFrames; frame++)
        {
            for (int lane = 0; lane < 4; lane++)
            {
                ldc.AsSpan(frame * LdcColumns + lane * 38, 38).CopyTo(encoded.AsSpan(frame * EccBytesPerFrame + lane * 39));
                if (lane < 3)
                    encoded[frame * EccBytesPerFrame + lane * 39 + 38] = bis[frame * 3 + lane];
            }
        }
        return encoded;
    }

    private static void ValidatePsn(uint firstPhysicalSectorNumber)
    {
        // 134,217,696 is 2^27 − 32, the largest multiple of 32 below 2^27, so bits 27 to 31 stay
        // clear; for example 64 passes, while 65 and 2^27 both fail.
        if ((firstPhysicalSectorNumber & 31) != 0 || firstPhysicalSectorNumber > 134_217_696)
            throw new ArgumentOutOfRangeException(nameof(firstPhysicalSectorNumber), "A cluster PSN must be a multiple of 32 with reserved bits 31..27 clear.");
    }
}
