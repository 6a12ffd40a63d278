namespace DiscImageStudio.Core;

/// <summary>
/// Each capability is one bit, so a module's set is an OR of them and None is the empty set.
/// </summary>
[Flags]
public enum DiscModuleCapabilities
{
    None = 0,
    RawTrackGeneration = 1 << 0,
    DataImageGeneration = 1 << 1,
    GeometryPreview = 1 << 2,
    EncodedOutputPreview = 1 << 3,
    HybridFilesystem = 1 << 4,
    ErrorCorrectionEncoding = 1 << 5
}

public enum DiscOptionValueType
{
    String,
    InputFile,
    OutputFile,
    InputFolder,
    Integer,
    Decimal,
    Boolean,
    Choice
}

public interface IOpticalDiscModule
{
    DiscModuleDescriptor Descriptor { get; }

    Task<DiscJobResult> ExecuteAsync(DiscJobRequest request,
        IProgress<DiscJobProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public enum OpticalDiscFamily
{
    CompactDisc,
    Dvd,
    BluRay
}
