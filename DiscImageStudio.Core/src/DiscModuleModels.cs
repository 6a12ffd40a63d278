namespace DiscImageStudio.Core;

/// <summary>
/// What a module offers: its commands, each with the options it accepts.
/// </summary>
public sealed record DiscModuleDescriptor(
    string Id,
    string DisplayName,
    OpticalDiscFamily Family,
    string Description,
    bool IsPortable,
    IReadOnlyList<DiscCommandDescriptor> Commands);

public sealed record DiscCommandDescriptor(
    string Name,
    string DisplayName,
    string Description,
    DiscModuleCapabilities Capabilities,
    IReadOnlyList<DiscOptionDefinition> Options);

/// <summary>
/// One --name option of a command. Unit and AllowedValues are descriptive only.
/// </summary>
public sealed record DiscOptionDefinition(
    string Name,
    string DisplayName,
    DiscOptionValueType ValueType,
    bool Required = false,
    string? DefaultValue = null,
    string? Unit = null,
    IReadOnlyList<string>? AllowedValues = null);

/// <summary>
/// Arguments are the command line after the command name, as --name value or --name=value.
/// </summary>
public sealed record DiscJobRequest(
    string ModuleId,
    string Command,
    IReadOnlyList<string> Arguments,
    string? RequestedOutputPath = null);

/// <summary>
/// Stage names a phase of the job; Fraction runs from 0 to 1.
/// </summary>
public sealed record DiscJobProgress(
    string ModuleId,
    string Stage,
    string Message,
    double Fraction,
    long CompletedBytes,
    long TotalBytes,
    TimeSpan Elapsed);

public sealed record DiscImageResult(string OutputPath, string Summary);
