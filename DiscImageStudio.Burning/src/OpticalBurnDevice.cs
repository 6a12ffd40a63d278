using System.Collections.Generic;

namespace DiscImageStudio.Burning;

/// <summary>
/// A writable optical drive with its identifier, display name and the
/// volume paths it exposes.
/// </summary>
public sealed record OpticalBurnDevice(string Id, string DisplayName, IReadOnlyList<string> VolumePaths);
