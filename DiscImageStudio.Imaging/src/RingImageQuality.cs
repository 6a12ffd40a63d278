namespace DiscImageStudio.Imaging;

/// <summary>Shared constants for high-quality NDS ring source generation.</summary>
public static class RingImageQuality
{
    /// <summary>8192 × 8192 preserves the full generated ring image before final publication resizing.</summary>
    public const int GenerationSize = 8192;
}
