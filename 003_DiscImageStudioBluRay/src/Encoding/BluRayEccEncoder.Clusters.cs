namespace DiscImageStudio.BluRay.Encoding;

// PLACEHOLDER
public static partial class BluRayEccEncoder
{
    private static byte[] EncodeLdcCluster(ReadOnlySpan<byte> userData, uint firstPhysicalSectorNumber) => throw new NotImplementedException();

    private static byte[] EncodeBisCluster(uint firstPhysicalSectorNumber, ReadOnlySpan<byte> addressFlags, ReadOnlySpan<byte> userControlData) => throw new NotImplementedException();
}
