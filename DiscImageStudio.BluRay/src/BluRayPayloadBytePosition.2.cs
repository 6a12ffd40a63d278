/*
 * Immutable value tying one payload byte's sector and offset to its physical, column, channel-bit
 * and track location.
 */
using System.Numerics;

namespace DiscImageStudio.BluRay;

public readonly record struct BluRayPayloadBytePosition(
    uint Sector,
    int ByteOffset,
    uint PhysicalSectorNumber,
    int RecordingFrame,
    int LdcColumn,
    int EccColumn,
    double NominalChannelBitPosition,
    BluRayTrackPoint TrackPoint);
