/*
 * ProjectSession copies a ProjectDocument into the flat DiscParametersState and builds document
 * parts back from it. ApplyToState fills the fields for the document's family, and the Capture
 * methods read those fields back to rebuild the geometry, outputs, tone and Blu-ray sections. The
 * family decides which set of fields is used: DVD, BD, or CD for any other family. Both directions
 * apply the same rule for DVD and BD, where a 4-level tone becomes 2 levels. Numbers are stored as
 * round-trip text so that they survive repeated saves and reopens unchanged.
 */
namespace DiscImageStudio.ViewModels;

using System;
using System.Globalization;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

/// <summary>
/// Binds a <see cref="ProjectDocument"/> to the app's flat <see cref="DiscParametersState"/>. The binding fields are
/// family-prefixed strings and <c>CdInterleave</c>/<c>CdWriteCue</c>/<c>HasCdFiles</c> across many views, so this
/// adapter keeps the wire DTO independent of the GUI's editing surface.
/// </summary>
internal static class ProjectSession
{
    /// <summary>Loads a document into the per-family editable fields.</summary>
    public static void ApplyToState(ProjectDocument document, DiscParametersState state)
    {
        // Geometry values are formatted once and the same text goes into both the editable fields
        // and the Actual fields.
        ProjectGeometry geo = document.Geometry;
        ProjectOutputs outputs = document.Outputs;
        // Format uses "R" with the invariant culture, so 1.1 becomes "1.1" even where the local
        // decimal separator is a comma.
        string innerText = Format(geo.InnerRadiusMm);
        string outerText = Format(geo.OuterRadiusMm);
        string sectorsText = geo.Sectors.ToString(CultureInfo.InvariantCulture);
        // A missing tone falls back to LegacyBinary, and it is normalized before the 4-level check
        // below.
        ToneProfile tone = (document.Tone ?? ToneProfile.LegacyBinary).Normalized();
        // DVD and BD are fixed 2-level families: a 4-level tone is clamped back to 2 levels.
        if ((document.Family == OpticalDiscFamily.Dvd || document.Family == OpticalDiscFamily.BluRay) && tone.Levels == 4)
        {
            // The record 'with' expression keeps every other tone setting and changes only Levels.
            tone = tone with { Levels = 2 };
        }
        // The tone fields are filled before the switch, so every family gets them.
        state.ToneDitherStrength = tone.DitherStrength;
        state.ToneLevels = tone.Levels;
        state.ToneBrightness = tone.Brightness;
        state.ToneSrgbLinearization = tone.SrgbLinearization;
        // Any family other than Dvd or BluRay goes to the default branch and fills the CD fields.
        switch (document.Family)
        {
            case OpticalDiscFamily.Dvd:
                state.DvdInnerRadius = innerText;
                state.DvdOuterRadius = outerText;
                state.DvdTotalSectors = sectorsText;
                state.DvdPitchLinear = Format(geo.PitchLinear);
                state.DvdPitchQuadratic = Format(geo.PitchQuadratic);
                state.DvdPitchCubic = Format(geo.PitchCubic);
                // On load, the Actual fields get the same text as the editable fields.
                state.DvdActualInnerRadius = innerText;
                state.DvdActualOuterRadius = outerText;
                state.DvdActualPitchLinear = Format(geo.PitchLinear);
                state.DvdActualPitchQuadratic = Format(geo.PitchQuadratic);
                state.DvdActualPitchCubic = Format(geo.PitchCubic);
                state.DvdOutputPath = outputs.OutputPath;
                state.DvdDataDirectory = outputs.DataDirectory;
                state.DvdFilesAtOuterRing = outputs.FilesAtOuterRing;
                state.DvdVolumeLabel = outputs.VolumeLabel;
                // The image path is not kept in the document, so it is set to empty on every load.
                state.DvdImagePath = string.Empty;
                break;
            case OpticalDiscFamily.BluRay:
                state.BdInnerRadius = innerText;
                state.BdOuterRadius = outerText;
                state.BdTotalSectors = sectorsText;
                state.BdActualInnerRadius = innerText;
                state.BdActualOuterRadius = outerText;
                // The chained assignment puts the same string into both the editable and the
                // Actual pitch field.
                state.BdPitchLinear = state.BdActualPitchLinear = Format(geo.PitchLinear);
                state.BdPitchQuadratic = state.BdActualPitchQuadratic = Format(geo.PitchQuadratic);
                state.BdPitchCubic = state.BdActualPitchCubic = Format(geo.PitchCubic);
                state.BdOutputPath = outputs.OutputPath;
                state.BdDataDirectory = outputs.DataDirectory;
                state.BdFilesAtOuterRing = outputs.FilesAtOuterRing;
                state.BdVolumeLabel = outputs.VolumeLabel;
                // If the document has no BluRay section, the null-conditional makes this false.
                state.BdInvertMapping = document.BluRay?.InvertMapping == true;
                // The drawing sector range is not kept in the document; it is reset to "0" and "0"
                // on every load.
                state.BdDrawingStartSector = "0";
                state.BdDrawingEndSectorExclusive = "0";
                state.BdImagePath = string.Empty;
                break;
            default:
                state.CdInnerRadius = innerText;
                state.CdOuterRadius = outerText;
                state.CdSectors = sectorsText;
                state.CdActualInnerRadius = innerText;
                state.CdActualOuterRadius = outerText;
                state.CdPitchLinear = state.CdActualPitchLinear = Format(geo.PitchLinear);
                state.CdPitchQuadratic = state.CdActualPitchQuadratic = Format(geo.PitchQuadratic);
                state.CdPitchCubic = state.CdActualPitchCubic = Format(geo.PitchCubic);
                state.CdDataDirectory = outputs.DataDirectory;
                state.CdFilesAtOuterRing = outputs.FilesAtOuterRing;
                // A blank or whitespace-only label is replaced with "CD_IMAGE".
                state.CdVolumeLabel = string.IsNullOrWhiteSpace(outputs.VolumeLabel) ? "CD_IMAGE" : outputs.VolumeLabel;
                state.CdOutputPath = outputs.OutputPath;
                // NormalizeCdOutputFormat runs after CdOutputPath is set, so it sees the loaded
                // path. CdWriteCue and CdInterleave are assigned after it.
                state.NormalizeCdOutputFormat();
                state.CdWriteCue = outputs.WriteCue;
                state.CdInterleave = outputs.Interleave;
                state.CdImagePath = string.Empty;
                break;
        }
    }

    /// <summary>The per-family geometry fields as a <see cref="ProjectGeometry"/>, without re-rendering.</summary>
    public static ProjectGeometry CaptureGeometry(OpticalDiscFamily family, DiscParametersState state)
    {
        // Radii and sector count go through the Positive parsers, and the pitch coefficients
        // through the plain ones. Each parser gets a localized label that names the field.
        switch (family)
        {
            case OpticalDiscFamily.Dvd:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.DvdInnerRadius, L.T("DVD 内半径")),
                    ParameterParser.ParsePositiveDouble(state.DvdOuterRadius, L.T("DVD 外半径")),
                    ParameterParser.ParsePositiveLong(state.DvdTotalSectors, L.T("DVD 总扇区数")),
                    ParameterParser.ParseDouble(state.DvdPitchLinear, L.T("DVD 相对一次项")),
                    ParameterParser.ParseDouble(state.DvdPitchQuadratic, L.T("DVD 相对二次项")),
                    ParameterParser.ParseDouble(state.DvdPitchCubic, L.T("DVD 相对三次项")));
            // The BD and CD pitch labels use the same text as each other, without a family prefix.
            case OpticalDiscFamily.BluRay:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.BdInnerRadius, L.T("蓝光内半径")),
                    ParameterParser.ParsePositiveDouble(state.BdOuterRadius, L.T("蓝光外半径")),
                    ParameterParser.ParsePositiveLong(state.BdTotalSectors, L.T("蓝光总扇区数")),
                    ParameterParser.ParseDouble(state.BdPitchLinear, L.T("相对一次项")),
                    ParameterParser.ParseDouble(state.BdPitchQuadratic, L.T("相对二次项")),
                    ParameterParser.ParseDouble(state.BdPitchCubic, L.T("相对三次项")));
            default:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.CdInnerRadius, L.T("CD 内半径")),
                    ParameterParser.ParsePositiveDouble(state.CdOuterRadius, L.T("CD 外半径")),
                    ParameterParser.ParsePositiveLong(state.CdSectors, L.T("CD 扇区数")),
                    ParameterParser.ParseDouble(state.CdPitchLinear, L.T("相对一次项")),
                    ParameterParser.ParseDouble(state.CdPitchQuadratic, L.T("相对二次项")),
                    ParameterParser.ParseDouble(state.CdPitchCubic, L.T("相对三次项")));
        }
    }

    /// <summary>The per-family output/media fields plus volume metadata as a <see cref="ProjectOutputs"/>.</summary>
    public static ProjectOutputs CaptureOutputs(ProjectDocument current, DiscParametersState state)
    {
        // The family comes from the current document, not from the state, so the CD fields are
        // used for any family other than Dvd or BluRay.
        switch (current.Family)
        {
            case OpticalDiscFamily.Dvd:
                // The arguments are, in order: output path, write-cue flag, data directory, label,
                // interleave flag, outer-ring flag. DVD and BD always pass false for write-cue and
                // interleave.
                return new ProjectOutputs(
                    RequireOutput(state.DvdOutputPath, L.T("DVD ISO 输出位置")),
                    false,
                    state.DvdDataDirectory,
                    state.DvdVolumeLabel,
                    false,
                    state.DvdFilesAtOuterRing);
            case OpticalDiscFamily.BluRay:
                return new ProjectOutputs(
                    RequireOutput(state.BdOutputPath, L.T("蓝光 ISO 输出位置")),
                    false,
                    state.BdDataDirectory,
                    state.BdVolumeLabel,
                    false,
                    state.BdFilesAtOuterRing);
            default:
                // HasCdFiles changes only the label used in the error for a missing output path;
                // the path itself is always CdOutputPath.
                return new ProjectOutputs(
                    RequireOutput(state.CdOutputPath, state.HasCdFiles ? L.T("CD ISO 输出位置") : L.T("CD 音轨输出位置")),
                    state.CdWriteCue,
                    state.CdDataDirectory,
                    state.CdVolumeLabel,
                    state.CdInterleave,
                    state.CdFilesAtOuterRing);
        }
    }

    /// <summary>Captures the editable app state's tone as a normalized <see cref="ToneProfile"/>.</summary>
    public static ToneProfile CaptureTone(ProjectDocument current, DiscParametersState state)
    {
        // This is the same clamp as in ApplyToState, so load and save agree. For example, a BD
        // tone with Levels 4 is saved with Levels 2.
        ToneProfile tone = state.Tone.Normalized();
        // DVD and BD are fixed 2-level families: a 4-level tone is clamped back to 2 levels, as in ApplyToState.
        if ((current.Family == OpticalDiscFamily.Dvd || current.Family == OpticalDiscFamily.BluRay) && tone.Levels == 4)
        {
            tone = tone with { Levels = 2 };
        }
        return tone;
    }

    /// <summary>Captures BD-only settings; the section exists only for BD.</summary>
    public static ProjectBluRaySettings? CaptureBluRay(ProjectDocument current, DiscParametersState state)
        => current.Family == OpticalDiscFamily.BluRay
            ? new ProjectBluRaySettings(state.BdInvertMapping)
            : null;

    /// <summary>Shortest round-trip text for a value, stable across save/reopen cycles.</summary>
    public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims the input and returns the trimmed text, so "  out.iso " is stored as "out.iso". An
    /// empty or whitespace-only value stops the capture with an ArgumentException.
    /// </summary>
    internal static string RequireOutput(string raw, string field)
    {
        string trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            // The message is built through L.F and includes the localized field label passed in by
            // the caller.
            throw new ArgumentException(L.F($"请填写{field}。"));
        }

        return trimmed;
    }
}
