/*
 * Holds the geometry of a single-layer BD-R image, together with fixed format constants. Validate
 * rejects any record outside the supported scope. GetPhysicalSectorNumber calls Validate first,
 * then maps a logical sector to a physical sector number by offsetting it from the fixed layer-0
 * start.
 */
using System;
using System.Text.Json.Serialization;

namespace DiscImageStudio.BluRay;

public sealed record BluRayDiscParameters(
    uint TotalSectors = BluRayDiscParameters.SectorsPerLayer,
    int LayerCount = 1,
    double InnerRadiusMm = 24.0,
    double OuterRadiusMm = 58.0,
    double StartAngleDegrees = 0.0)
{
    public const int BytesPerSector = 2048;
    public const int SectorsPerCluster = 32;
    public const int PayloadBytesPerCluster = BytesPerSector * SectorsPerCluster; // 65536
    /// <summary>
    /// Serves as both the default TotalSectors and the largest value Validate accepts.
    /// </summary>
    public const uint SectorsPerLayer = 12_219_392;
    public const uint FirstLayer0PhysicalSector = 0x00100000;
    public const int ChannelBitsPerPhysicalCluster = 958_272;
    public const int ChannelBitsPerRecordingUnit = 962_136;
    public const double ChannelBitLengthNm = 74.5;
    public const double NominalTrackPitchMicrometers = 0.32;

    /// <summary>
    /// The cast to long before multiplying keeps the product out of uint range, for example
    /// 12,219,392 × 2048 = 25,025,314,816 bytes.
    /// </summary>
    [JsonIgnore]
    public long ContentLength => (long)TotalSectors * BytesPerSector;

    /// <summary>Deliberately rejects unimplemented BDSR/multi-layer/DL scope.</summary>
    public void Validate()
    {
        if (LayerCount != 1) throw new ArgumentOutOfRangeException(nameof(LayerCount), "Only single-layer 25 GB BD-R is currently supported.");
        // Whole clusters only, for example 12,219,392 / 32 = 381,856 clusters with no remainder.
        if (TotalSectors == 0 || (TotalSectors % SectorsPerCluster) != 0 || TotalSectors > SectorsPerLayer)
            throw new ArgumentOutOfRangeException(nameof(TotalSectors), $"BD-R total sectors must be a positive multiple of {SectorsPerCluster}, no greater than {SectorsPerLayer}.");
        // Every radius failure is reported against OuterRadiusMm, even when InnerRadiusMm is the
        // bad value.
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) || InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm || OuterRadiusMm > 60)
            throw new ArgumentOutOfRangeException(nameof(OuterRadiusMm), "BD-R radii must satisfy 0 < inner < outer <= 60 mm.");
        if (!double.IsFinite(StartAngleDegrees)) throw new ArgumentOutOfRangeException(nameof(StartAngleDegrees));
    }

    public uint GetPhysicalSectorNumber(uint sector)
    {
        // The check repeats on every call, so a record built with invalid values throws here
        // rather than returning a number.
        Validate();
        if (sector >= TotalSectors) throw new ArgumentOutOfRangeException(nameof(sector));
        // Sector 0 maps to 0x00100000, and the largest allowed sector, 12,219,391, gives
        // 13,267,967, well within uint.
        return FirstLayer0PhysicalSector + sector;
    }
}
