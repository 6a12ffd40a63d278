namespace DiscImageStudio.Core;

/// <summary>
/// Flags so a module can report several capabilities at once.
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

/// <summary>
/// Value kinds an option can hold.
/// </summary>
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
