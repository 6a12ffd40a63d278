namespace DiscImageStudio.BluRay;

/// <summary>Maps a luminance byte at a given payload position.</summary>
public interface IBluRayLuminanceMapping
{
    byte Map(byte luminance, BluRayPayloadBytePosition position);
}
