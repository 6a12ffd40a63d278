namespace DiscImageStudio.Iso;

// PLACEHOLDER: signatures only, replaced by the real writer.
public static class UdfImageWriter
{
    public sealed class LayoutPlan
    {
        public uint DrawingStartLba { get; init; }
        public uint DrawingEndLbaExclusive { get; init; }
        public bool FilesAtOuterRing { get; init; }
        public string? SourceDirectory { get; init; }
        public string? VolumeLabel { get; init; }
        public DateTimeOffset Timestamp { get; init; }
        public int FileCount { get; init; }
        public int DirectoryCount { get; init; }
        public long FileBytes { get; init; }
    }

    public static LayoutPlan Plan(string? sourceDirectory, uint totalSectors, string volumeLabel,
        DateTimeOffset? timestamp, bool filesAtOuterRing) => throw new NotImplementedException();

    public static void WriteSequentialPrefix(LayoutPlan plan, Stream output, uint drawingStartSector,
        CancellationToken cancellationToken) => throw new NotImplementedException();

    public static void WriteSequentialSuffix(LayoutPlan plan, Stream output, uint drawingEndSectorExclusive,
        CancellationToken cancellationToken) => throw new NotImplementedException();
}
