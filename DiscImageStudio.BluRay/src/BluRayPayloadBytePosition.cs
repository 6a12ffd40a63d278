namespace DiscImageStudio.BluRay;

/// <summary>Physical location of one image-payload byte in the recorded Blu-ray stream.</summary>
/// <param name="Sector">Logical sector containing the byte.</param>
/// <param name="ByteOffset">Zero-based byte offset within the 2048-byte user payload.</param>
/// <param name="PhysicalSectorNumber">Physical sector number of the containing sector.</param>
/// <param name="RecordingFrame">Recording frame index of the byte.</param>
/// <param name="LdcColumn">LDC column index of the byte.</param>
/// <param name="EccColumn">ECC column index of the byte.</param>
/// <param name="NominalChannelBitPosition">Nominal recording-channel bit position of the byte.</param>
/// <param name="TrackPoint">Track point for this channel bit.</param>
public readonly record struct BluRayPayloadBytePosition(
    uint Sector,
    int ByteOffset,
    uint PhysicalSectorNumber,
    int RecordingFrame,
    int LdcColumn,
    int EccColumn,
    double NominalChannelBitPosition,
    BluRayTrackPoint TrackPoint);
