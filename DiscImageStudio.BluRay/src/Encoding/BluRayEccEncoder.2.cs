/*
 * Builds one BD-RE ECC cluster of 76,880 bytes. Encode takes the cluster's LDC bytes from
 * EncodeLdcCluster and its BIS bytes from EncodeBisCluster, then lays them out frame by frame.
 * ValidatePsn checks that a first physical sector number is cluster-aligned and in range.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>
/// Forms one BD-RE cluster. Each recording frame holds four 38-byte LDC runs,
/// the first three of which are each followed by one BIS byte.
/// </summary>
public static partial class BluRayEccEncoder
{
    public const int SectorsPerCluster = 32;
    public const int PayloadBytes = 65536;
    public const int RecordingFrames = 496;
    public const int EccBytesPerFrame = 155;
    public const int EccClusterBytes = 76880;
    public const int LdcClusterBytes = RecordingFrames * 152;
    public const int BisClusterBytes = RecordingFrames * 3;
    public const int UserControlBytes = 576;

    public static byte[] Encode(
        ReadOnlySpan<byte> userData,
        uint firstPhysicalSectorNumber,
        ReadOnlySpan<byte> addressFlags = default,
        ReadOnlySpan<byte> userControlData = default)
    {
        var ldc = EncodeLdcCluster(userData, firstPhysicalSectorNumber);
        byte[] bis = EncodeBisCluster(
            firstPhysicalSectorNumber, addressFlags, userControlData);

        // Interleave the LDC runs with single BIS bytes in every recording frame.
        var cluster = new byte[EccClusterBytes];
        // Each 155-byte frame holds three 39-byte slots and a final 38-byte run without a BIS
        // byte: 3·39 + 38 = 155, and 496 frames give 76,880. For example, frame 1, block 2 copies
        // LDC bytes 228..265 to 233..270 and BIS byte 5 to 271.
        for (int frame = 0; frame < RecordingFrames; ++frame)
        {
            for (int block = 0; block < SectorsPerCluster / 8; ++block)
            {
                ldc.AsSpan(frame * 152 + block * 38, 38)
                   .CopyTo(cluster.AsSpan(frame * EccBytesPerFrame + block * 39));
                if (block < 3)
                {
                    cluster[frame * EccBytesPerFrame + block * 39 + 38] =
                        bis[frame * 3 + block];
                }
            }
        }
        return cluster;
    }

    private static void ValidatePsn(uint firstPhysicalSectorNumber)
    {
        // Masking with 31 tests the low five bits, so 64 passes and 33 fails; 0x07FFFFE0 is the
        // largest aligned value below bit 27.
        if ((firstPhysicalSectorNumber &
             (uint)(SectorsPerCluster - 1)) != 0 ||
            firstPhysicalSectorNumber > 0x07FF_FFE0)
            throw new ArgumentOutOfRangeException(
                nameof(firstPhysicalSectorNumber),
                "A cluster PSN must be a multiple of 32 with reserved bits 31..27 clear.");
    }
}
