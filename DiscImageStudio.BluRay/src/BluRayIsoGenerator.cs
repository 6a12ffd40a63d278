using System.Diagnostics;
using DiscImageStudio.Iso;

namespace DiscImageStudio.BluRay;

/// <summary>
/// A source and drawing layout that can be written repeatedly through either the
/// mastering or verification path.
/// </summary>
public sealed class BluRayIsoPlan
{
    private readonly UdfImageWriter.LayoutPlan? _filesystem;

    /// <summary>Creates a UDF layout that reserves a drawing range.</summary>
    internal BluRayIsoPlan(BluRayDiscParameters disc,
        UdfImageWriter.LayoutPlan filesystem, uint drawingStartSector)
    {
        Disc = disc;
        _filesystem = filesystem;
        DrawingStartSector = drawingStartSector;
        // Radii are taken at the exact start and end sectors so the drawing band can be reported
        // in millimetres.
        DrawingStartRadiusMm = new BluRayTrackGeometry(disc)
            .AtSector(drawingStartSector).RadiusMm;
        DrawingEndSectorExclusive = filesystem.DrawingEndLbaExclusive;
        DrawingEndRadiusMm = new BluRayTrackGeometry(disc).AtSector(
            DrawingEndSectorExclusive).RadiusMm;
    }

    /// <summary>Creates a complete raw disc address range.</summary>
    internal BluRayIsoPlan(BluRayDiscParameters disc)
    {
        Disc = disc;
        DrawingStartSector = 0;
        // The raw form covers every sector, so its radii are simply the disc's inner and outer
        // limits.
        DrawingEndSectorExclusive = disc.TotalSectors;
        DrawingStartRadiusMm = disc.InnerRadiusMm;
        DrawingEndRadiusMm = disc.OuterRadiusMm;
    }

    /// <summary>Creates a raw physical-address range.</summary>
    internal BluRayIsoPlan(BluRayDiscParameters disc, uint drawingStartSector, uint drawingEndSectorExclusive)
    {
        disc.Validate();
        // Rejects empty or inverted ranges and any end past the disc.
        if (drawingStartSector >= drawingEndSectorExclusive || drawingEndSectorExclusive > disc.TotalSectors)
        {
            throw new ArgumentOutOfRangeException(nameof(drawingEndSectorExclusive),
                "The drawing range must lie inside the disc.");
        }
        Disc = disc;
        DrawingStartSector = drawingStartSector;
        DrawingEndSectorExclusive = drawingEndSectorExclusive;
        DrawingStartRadiusMm = new BluRayTrackGeometry(disc).AtSector(drawingStartSector).RadiusMm;
        DrawingEndRadiusMm = new BluRayTrackGeometry(disc).AtSector(drawingEndSectorExclusive).RadiusMm;
    }

    /// <summary>
    /// Only plans built with a UDF layout can serve the prefix and suffix writers.
    /// </summary>
    internal UdfImageWriter.LayoutPlan Filesystem =>
        _filesystem ?? throw new InvalidOperationException("This drawing plan has no filesystem.");

    /// <summary>True when the plan contains generated UDF files and metadata.</summary>
    public bool HasFileSystem => _filesystem is not null;

    /// <summary>True when generated data files use the rim and metadata stays central.</summary>
    public bool FilesAtOuterRing => _filesystem?.FilesAtOuterRing ?? false;

    /// <summary>Geometry shared by image generation and verification.</summary>
    public BluRayDiscParameters Disc { get; }

    /// <summary>Continuous sector address count on the selected layer.</summary>
    public uint TotalSectors => Disc.TotalSectors;

    /// <summary>Exact planned ISO image size in bytes.</summary>
    public long ContentLength => Disc.ContentLength;

    /// <summary>Source directory whose outputs the ISO must not overwrite.</summary>
    public string? DataDirectory => _filesystem?.SourceDirectory is { Length: > 0 } directory
        ? directory : null;

    /// <summary>UDF volume label used for both Primary and Logical Volume Descriptors.</summary>
    public string? VolumeLabel => _filesystem?.VolumeLabel;

    /// <summary>Timestamp used for every UDF time, ID and file-entry unique ID.</summary>
    public DateTimeOffset? UdfTimestamp => _filesystem?.Timestamp;

    /// <summary>Number of non-empty files exposed by the generated UDF structure.</summary>
    public int FileCount => _filesystem?.FileCount ?? 0;

    /// <summary>Number of directories exposed by the generated UDF structure.</summary>
    public int DirectoryCount => _filesystem?.DirectoryCount ?? 0;

    /// <summary>Total non-empty file bytes planned for physical allocation.</summary>
    public long FileBytes => _filesystem?.FileBytes ?? 0;

    /// <summary>Exact first planned UDF drawing sector.</summary>
    public uint DrawingStartSector { get; }

    /// <summary>Exact radial position of the first planned UDF drawing sector.</summary>
    public double DrawingStartRadiusMm { get; }

    /// <summary>Exclusive first aligned sector after planned UDF drawing.</summary>
    public uint DrawingEndSectorExclusive { get; }

    /// <summary>Exact radial position of the first aligned sector after drawing.</summary>
    public double DrawingEndRadiusMm { get; }

}

/// <summary>
/// Builds a UDF 2.01 image and emits it as one continuous spiral.
/// </summary>
public static class BluRayIsoGenerator
{
    /// <summary>
    /// Creates a diagnostic ISO with an explicitly bounded data-drawing range.
    /// </summary>
    public static BluRayIsoPlan PrepareRaw(BluRayDiscParameters disc, uint drawingStartSector, uint drawingEndSectorExclusive) =>
        new(disc, drawingStartSector, drawingEndSectorExclusive);

    /// <summary>
    /// Prepares either a sourceless raw drawing over the whole disc or a source-backed tree.
    /// </summary>
    public static BluRayIsoPlan PrepareDrawing(BluRayDiscParameters disc,
        string? dataDirectory = null, string volumeLabel = "BD_IMAGE",
        DateTimeOffset? timestamp = null, bool filesAtOuterRing = false)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        if (filesAtOuterRing && string.IsNullOrWhiteSpace(dataDirectory))
        {
            throw new ArgumentException("Outer-ring files require a data directory.", nameof(dataDirectory));
        }
        // A blank directory selects the whole-disc raw drawing without any file system.
        return string.IsNullOrWhiteSpace(dataDirectory) ? new(disc)
            : Prepare(disc, dataDirectory, volumeLabel, timestamp, filesAtOuterRing);
    }

    /// <summary>
    /// Prepares a deterministic UDF 2.01 plan before writing any sector data.
    /// Supplying a timestamp makes UDF IDs and metadata reproducible.
    /// </summary>
    public static BluRayIsoPlan Prepare(BluRayDiscParameters disc, string? dataDirectory = null,
        string volumeLabel = "BD_IMAGE", DateTimeOffset? timestamp = null,
        bool filesAtOuterRing = false)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        if (dataDirectory is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        }

        var filesystem = UdfImageWriter.Plan(dataDirectory, disc.TotalSectors,
            volumeLabel, timestamp, filesAtOuterRing);
        var drawingSector = filesystem.DrawingStartLba;
        // An empty drawing range means metadata and files consumed the space reserved for drawing.
        if (drawingSector >= filesystem.DrawingEndLbaExclusive)
        {
            throw new ArgumentException(
                "UDF metadata and files must leave at least 32 sectors for drawing.",
                nameof(dataDirectory));
        }
        return new BluRayIsoPlan(disc, filesystem, drawingSector);
    }

    /// <summary>
    /// Streams the planned UDF file payloads and metadata around the drawing range
    /// without a staging file.
    /// </summary>
    public static BluRayStreamingSummary GenerateToStream(Stream output, BluRayIsoPlan plan,
        IBluRayPayloadMapping mapping,
        IProgress<BluRayStreamingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(mapping);
        if (!output.CanWrite) throw new ArgumentException("A writable output stream is required.", nameof(output));
        cancellationToken.ThrowIfCancellationRequested();

        // Without a file system the whole disc is drawing, so the streaming generator handles
        // progress itself.
        if (!plan.HasFileSystem)
        {
            return BluRayStreamingGenerator.GenerateToStream(output,
                new BluRayStreamingOptions(plan.Disc, 0, plan.TotalSectors), mapping,
                progress, cancellationToken);
        }

        var stopwatch = Stopwatch.StartNew();
        // Reports zero before any write so listeners see the total length immediately.
        progress?.Report(new BluRayStreamingProgress(0, plan.ContentLength, stopwatch.Elapsed));
        // All three phases write through this counter so progress and the final length check cover
        // the whole image.
        using var counter = new ProgressStream(output, plan.ContentLength, stopwatch, progress,
            cancellationToken);
        // Order matters: prefix, drawing range, suffix must be written contiguously because the
        // output stream is not seekable.
        UdfImageWriter.WriteSequentialPrefix(plan.Filesystem, counter, plan.DrawingStartSector, cancellationToken);

        // Progress is omitted here because the counter already reports every byte written by this
        // phase.
        BluRayStreamingGenerator.GenerateToStream(counter,
            new BluRayStreamingOptions(plan.Disc, plan.DrawingStartSector,
                plan.DrawingEndSectorExclusive - plan.DrawingStartSector),
            mapping, cancellationToken: cancellationToken);

        UdfImageWriter.WriteSequentialSuffix(plan.Filesystem, counter,
            plan.DrawingEndSectorExclusive, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // A length mismatch means the layout and emitted sectors disagree, so the image is
        // rejected instead of returned incomplete.
        if (counter.BytesWritten != plan.ContentLength)
        {
            throw new IOException("Blu-ray ISO generation did not produce the planned byte length.");
        }
        return new BluRayStreamingSummary(0, plan.TotalSectors, counter.BytesWritten, stopwatch.Elapsed);
    }

    /// <summary>Streams directly to a file, refusing destinations inside the source tree.</summary>
    public static BluRayStreamingSummary GenerateFile(string outputPath, BluRayIsoPlan plan,
        IBluRayPayloadMapping mapping,
        IProgress<BluRayStreamingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(mapping);
        // Checked before writing so an output inside the source tree is refused before any file is
        // created.
        ValidateOutputPath(outputPath, plan);
        cancellationToken.ThrowIfCancellationRequested();

        BluRayStreamingSummary? summary = null;
        BluRayOutputPublisher.Write(outputPath, stream => summary =
            GenerateToStream(stream, plan, mapping, progress, cancellationToken),
            cancellationToken);
        // Write runs the callback before returning normally, so the summary is set whenever this
        // line is reached.
        return summary!;
    }

    /// <summary>Rejects destinations inside the source tree, including reparse-point paths.</summary>
    public static void ValidateOutputPath(string outputPath, BluRayIsoPlan plan)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(plan);
        var source = plan.DataDirectory;
        if (source is null) return;
        var destination = Path.GetFullPath(outputPath);
        // Compares both the literal paths and the link-resolved paths, so a junction or symlink
        // cannot hide that the output lies in the source.
        if (Iso9660ImageWriter.IsWithinDirectory(destination, source) ||
            Iso9660ImageWriter.IsWithinDirectory(ResolveDirectoryLinks(destination),
                ResolveDirectoryLinks(source)))
        {
            throw new ArgumentException("ISO output must be outside the source directory to preserve source files.",
                nameof(outputPath));
        }
    }

    private static string ResolveDirectoryLinks(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        // Walks one component at a time so a link anywhere in the path is resolved, and later
        // parts append to the resolved target.
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                current = new DirectoryInfo(current).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? current;
            }
        }
        return current;
    }

    private sealed class ProgressStream(Stream output, long totalBytes, Stopwatch stopwatch,
        IProgress<BluRayStreamingProgress>? progress, CancellationToken token) : Stream
    {
        public long BytesWritten { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Checks before each write so cancellation stops even long single-phase writes.
            token.ThrowIfCancellationRequested();
            output.Write(buffer);
            // Checked addition makes an overflowing byte count throw instead of wrapping.
            BytesWritten = checked(BytesWritten + buffer.Length);
            progress?.Report(new BluRayStreamingProgress(BytesWritten, totalBytes, stopwatch.Elapsed));
        }
    }
}
