namespace DiscImageStudio.Burning;

/// <summary>
/// Sizes of the decoupled producer→consumer ring buffer and of the amount
/// filled before writing starts.
/// </summary>
public sealed record OpticalBurnBufferOptions(int CapacityBytes, int PrebufferBytes)
{
    /// <summary>Both sizes must be multiples of this 256 KiB chunk.</summary>
    internal const int ChunkBytes = 256 * 1024;

    /// <summary>64 MiB ring, 32 MiB prebuffer.</summary>
    public static OpticalBurnBufferOptions Default { get; } =
        new(CapacityBytes: 64 * 1024 * 1024, PrebufferBytes: 32 * 1024 * 1024);

    /// <summary>256 MiB ring, 128 MiB prebuffer.</summary>
    public static OpticalBurnBufferOptions BluRayDefault { get; } =
        new(CapacityBytes: 256 * 1024 * 1024, PrebufferBytes: 128 * 1024 * 1024);

    /// <summary>
    /// The record never calls this itself, so callers must. Both sizes need positive 256 KiB
    /// multiples; a 1 MiB prebuffer in a 512 KiB ring fails because prebuffer cannot exceed
    /// capacity.
    /// </summary>
    public void Validate()
    {
        if (CapacityBytes <= 0 || CapacityBytes % ChunkBytes != 0)
            throw new ArgumentOutOfRangeException(nameof(CapacityBytes),
                "Buffer capacity must be a positive multiple of 256 KiB.");
        if (PrebufferBytes <= 0 || PrebufferBytes > CapacityBytes || PrebufferBytes % ChunkBytes != 0)
            throw new ArgumentOutOfRangeException(nameof(PrebufferBytes),
                "Prebuffer must be a positive multiple of 256 KiB, no larger than capacity.");
    }
}
