/*
 * Moves a project between its saved document form and the editable parameter state. ApplyToState
 * fills the family's text fields from a ProjectDocument, and the Capture methods read those fields
 * back into geometry, outputs, tone and Blu-ray settings. Only the fields of the document's family
 * are touched, and any family other than DVD or Blu-ray is handled as CD. Numbers travel as
 * invariant round-trip strings through Format. The same four-to-two tone level clamp runs on both
 * load and capture, so DVD and Blu-ray projects never keep four levels.
 */
using System.Globalization;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

internal static class ProjectSession
{
    /// <summary>
    /// Loads a document into the state. The shared tone fields are written first, then the switch
    /// writes only the selected family's fields and leaves the other families' fields as they were.
    /// </summary>
    public static void ApplyToState(ProjectDocument document, DiscParametersState state)
    {
        var geometry = document.Geometry;
        var outputs = document.Outputs;
        string inner = Format(geometry.InnerRadiusMm), outer = Format(geometry.OuterRadiusMm);
        string sectors = geometry.Sectors.ToString(CultureInfo.InvariantCulture);
        // A document without a tone falls back to LegacyBinary, and Normalized runs before the
        // level check so the clamp sees the normalized level count.
        var tone = (document.Tone ?? ToneProfile.LegacyBinary).Normalized();
        // DVD/BD 的 4 阶色在加载时降为 2 阶。
        if (document.Family is OpticalDiscFamily.Dvd or OpticalDiscFamily.BluRay && tone.Levels == 4)
        {
            tone.Levels = 2;
        }
        state.ToneDitherStrength = tone.DitherStrength;
        state.ToneLevels = tone.Levels;
        state.ToneBrightness = tone.Brightness;
        state.ToneSrgbLinearization = tone.SrgbLinearization;
        switch (document.Family)
        {
            case OpticalDiscFamily.Dvd:
                state.DvdInnerRadius = inner;
                state.DvdOuterRadius = outer;
                state.DvdTotalSectors = sectors;
                state.DvdPitchLinear = Format(geometry.PitchLinear);
                state.DvdPitchQuadratic = Format(geometry.PitchQuadratic);
                state.DvdPitchCubic = Format(geometry.PitchCubic);
                // On load, the actual radii and pitch terms start equal to the requested values.
                state.DvdActualInnerRadius = inner;
                state.DvdActualOuterRadius = outer;
                state.DvdActualPitchLinear = Format(geometry.PitchLinear);
                state.DvdActualPitchQuadratic = Format(geometry.PitchQuadratic);
                state.DvdActualPitchCubic = Format(geometry.PitchCubic);
                state.DvdOutputPath = outputs.OutputPath;
                state.DvdDataDirectory = outputs.DataDirectory;
                state.DvdFilesAtOuterRing = outputs.FilesAtOuterRing;
                state.DvdVolumeLabel = outputs.VolumeLabel;
                // The image path is cleared on every load, so an image chosen for a previous
                // project is not carried over.
                state.DvdImagePath = string.Empty;
                break;

            case OpticalDiscFamily.BluRay:
                state.BdInnerRadius = inner;
                state.BdOuterRadius = outer;
                state.BdTotalSectors = sectors;
                state.BdActualInnerRadius = inner;
                state.BdActualOuterRadius = outer;
                state.BdOutputPath = outputs.OutputPath;
                state.BdDataDirectory = outputs.DataDirectory;
                state.BdFilesAtOuterRing = outputs.FilesAtOuterRing;
                state.BdVolumeLabel = outputs.VolumeLabel;
                // A missing Blu-ray section reads as no inverted mapping, and the drawing sector
                // range resets to 0..0.
                state.BdInvertMapping = document.BluRay?.InvertMapping ?? false;
                state.BdDrawingStartSector = "0";
                state.BdDrawingEndSectorExclusive = "0";
                state.BdImagePath = string.Empty;
                break;

            default:
                state.CdInnerRadius = inner;
                state.CdOuterRadius = outer;
                state.CdSectors = sectors;
                state.CdActualInnerRadius = inner;
                state.CdActualOuterRadius = outer;
                state.CdDataDirectory = outputs.DataDirectory;
                state.CdFilesAtOuterRing = outputs.FilesAtOuterRing;
                // A blank or whitespace-only label becomes CD_IMAGE; for example, a label of " "
                // loads as CD_IMAGE.
                state.CdVolumeLabel = string.IsNullOrWhiteSpace(outputs.VolumeLabel) ? "CD_IMAGE" : outputs.VolumeLabel;
                state.CdOutputPath = outputs.OutputPath;
                // NormalizeCdOutputFormat runs after CdOutputPath is assigned and before the cue
                // and interleave flags are set.
                state.NormalizeCdOutputFormat();
                state.CdWriteCue = outputs.WriteCue;
                state.CdInterleave = outputs.Interleave;
                state.CdImagePath = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Parses the current family's text fields back into geometry, giving each parse a localized
    /// field name for its message. Blu-ray and CD have no pitch terms, so those are stored as 0.
    /// </summary>
    public static ProjectGeometry CaptureGeometry(ProjectDocument current, DiscParametersState state)
    {
        switch (current.Family)
        {
            case OpticalDiscFamily.Dvd:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.DvdInnerRadius, L.T("DVD 内半径")),
                    ParameterParser.ParsePositiveDouble(state.DvdOuterRadius, L.T("DVD 外半径")),
                    ParameterParser.ParsePositiveLong(state.DvdTotalSectors, L.T("DVD 总扇区数")),
                    ParameterParser.ParseDouble(state.DvdPitchLinear, L.T("DVD 相对一次项")),
                    ParameterParser.ParseDouble(state.DvdPitchQuadratic, L.T("DVD 相对二次项")),
                    ParameterParser.ParseDouble(state.DvdPitchCubic, L.T("DVD 相对三次项")));
            case OpticalDiscFamily.BluRay:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.BdInnerRadius, L.T("蓝光内半径")),
                    ParameterParser.ParsePositiveDouble(state.BdOuterRadius, L.T("蓝光外半径")),
                    ParameterParser.ParsePositiveLong(state.BdTotalSectors, L.T("蓝光总扇区数")), 0, 0, 0);
            default:
                return new ProjectGeometry(
                    ParameterParser.ParsePositiveDouble(state.CdInnerRadius, L.T("CD 内半径")),
                    ParameterParser.ParsePositiveDouble(state.CdOuterRadius, L.T("CD 外半径")),
                    ParameterParser.ParsePositiveLong(state.CdSectors, L.T("CD 扇区数")), 0, 0, 0);
        }
    }

    /// <summary>
    /// Builds outputs from the current family's fields. Only the output path is required; the data
    /// directory and label are passed as typed, and DVD and Blu-ray always store false for the cue
    /// and interleave flags.
    /// </summary>
    public static ProjectOutputs CaptureOutputs(ProjectDocument current, DiscParametersState state)
    {
        switch (current.Family)
        {
            case OpticalDiscFamily.Dvd:
                return new ProjectOutputs(
                    RequireOutput(state.DvdOutputPath, L.T("DVD ISO 输出位置")), false,
                    state.DvdDataDirectory, state.DvdVolumeLabel, false, state.DvdFilesAtOuterRing);
            case OpticalDiscFamily.BluRay:
                return new ProjectOutputs(
                    RequireOutput(state.BdOutputPath, L.T("蓝光 ISO 输出位置")), false,
                    state.BdDataDirectory, state.BdVolumeLabel, false, state.BdFilesAtOuterRing);
            default:
                return new ProjectOutputs(
                    RequireOutput(state.CdOutputPath, state.HasCdFiles ? L.T("CD ISO 输出位置") : L.T("CD 音轨输出位置")),
                    state.CdWriteCue, state.CdDataDirectory, state.CdVolumeLabel,
                    state.CdInterleave, state.CdFilesAtOuterRing);
        }
    }

    /// <summary>
    /// Applies the same clamp as on load, so a DVD or Blu-ray state holding 4 levels is saved with
    /// 2.
    /// </summary>
    public static ToneProfile CaptureTone(ProjectDocument current, DiscParametersState state)
    {
        var tone = state.Tone.Normalized();
        if (current.Family is OpticalDiscFamily.Dvd or OpticalDiscFamily.BluRay && tone.Levels == 4)
        {
            tone.Levels = 2;
        }
        return tone;
    }

    /// <summary>
    /// Only Blu-ray projects get Blu-ray settings; every other family stores null.
    /// </summary>
    public static ProjectBluRaySettings? CaptureBluRay(ProjectDocument current, DiscParametersState state) =>
        current.Family == OpticalDiscFamily.BluRay ? new ProjectBluRaySettings(state.BdInvertMapping) : null;

    /// <summary>
    /// Uses round-trip format with the invariant culture, so 0.1 is written as "0.1" under any
    /// locale and parses back to the same double.
    /// </summary>
    public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the trimmed text, so " out.iso " gives "out.iso". If nothing remains after trimming,
    /// it throws ArgumentException naming the field.
    /// </summary>
    private static string RequireOutput(string raw, string field)
    {
        var value = raw.Trim();
        return value.Length == 0 ? throw new ArgumentException(L.F($"请填写{field}。")) : value;
    }
}
