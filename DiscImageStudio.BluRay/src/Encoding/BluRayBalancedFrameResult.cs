namespace DiscImageStudio.BluRay.Encoding;

/// <summary>Recording frame with its DC-control bits and final digital sum.</summary>
public sealed record BluRayBalancedFrameResult(
    BluRayRecordingFrameResult Frame,
    byte[] DcControlBits,
    long FinalDigitalSum);
