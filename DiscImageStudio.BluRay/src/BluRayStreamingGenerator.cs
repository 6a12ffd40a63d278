/*
 * Streams a cluster-aligned sector range of a Blu-ray image. After the options are checked, a
 * mapping fills each cluster's payload, and FillCluster XORs it with a scrambler mask derived from
 * the physical sector number. Clusters are written to the stream in sector order, with a progress
 * report after each one. Mappings that implement the batch interface and allow it fill several
 * clusters at a time on a bounded worker pool, using a reused set of buffers, while writing stays
 * sequential on the calling thread. GenerateFile wraps this with BluRayOutputPublisher, which
 * writes to a hidden partial file and moves it onto the target path only after a full, flushed
 * write.
 */
namespace DiscImageStudio.BluRay;

using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using DiscImageStudio.BluRay.Encoding;

public sealed record BluRayStreamingOptions(
    BluRayDiscParameters Disc,
    uint StartSector = 0,
    uint SectorCount = BluRayDiscParameters.SectorsPerCluster)
{
    /// <summary>
    /// Casting to long before multiplying keeps the product from overflowing uint when the range is
    /// large.
    /// </summary>
    public long ContentLength => SectorCount * (long)BluRayDiscParameters.BytesPerSector;

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Disc);
        Disc.Validate();
        // The checks run left to right, so StartSector < TotalSectors is known before TotalSectors
        // - StartSector is computed. Writing the end test as a subtraction keeps StartSector +
        // SectorCount from wrapping around in uint.
        if (StartSector % BluRayDiscParameters.SectorsPerCluster != 0 || SectorCount == 0 || SectorCount % BluRayDiscParameters.SectorsPerCluster != 0
            || StartSector >= Disc.TotalSectors || SectorCount > Disc.TotalSectors - StartSector)
        {
            throw new ArgumentOutOfRangeException(
                nameof(SectorCount),
                "BD range must be inside the disc, start on a 32-sector boundary, and contain a positive multiple of 32 sectors.");
        }
    }
}

public sealed record BluRayStreamingProgress(
    long CompletedBytes,
    long TotalBytes,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Returns 0 for an empty total instead of dividing by zero.
    /// </summary>
    public double Fraction => TotalBytes == 0 ? 0 : (double)CompletedBytes / TotalBytes;
}

public sealed record BluRayStreamingSummary(
    uint StartSector,
    uint SectorCount,
    long BytesWritten,
    TimeSpan Elapsed);

public static class BluRayStreamingGenerator
{
    /// <summary>
    /// Thrown by GenerateFile and Validate whenever the mapping argument is null.
    /// </summary>
    public const string PendingMappingMessage = "请提供蓝光数据映射；图片可使用 BluRayRunLengthMapping 的 3T / 6T 数量偏向策略。";

    public static BluRayStreamingSummary GenerateToStream(
        Stream output,
        BluRayStreamingOptions options,
        IBluRayPayloadMapping mapping,
        IProgress<BluRayStreamingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Validate(output, options, mapping, cancellationToken);
        Stopwatch stopwatch = Stopwatch.StartNew();
        long written = 0;
        // A zero-progress report goes out before any work, so listeners learn the total size at
        // once.
        progress?.Report(new BluRayStreamingProgress(0, options.ContentLength, stopwatch.Elapsed));

        // Parallel filling is used only when the mapping opts in for this disc. The pool leaves
        // one core free and is capped at 16, so a 4-core machine gets 3 workers and a single-core
        // machine gets 1.
        int workerCount = mapping is IBluRayBatchPayloadMapping batch && batch.CanGenerateInParallel(options.Disc)
            ? Math.Min(16, Math.Max(1, Environment.ProcessorCount - 1))
            : 1;
        // A batch holds at most twice the worker count in clusters, and never more than the range
        // contains. For example, 7 workers and a 10-cluster range give 10 buffers, while one
        // worker gives a single buffer.
        int batchCapacity = (int)Math.Min(options.SectorCount / BluRayDiscParameters.SectorsPerCluster, (uint)(workerCount == 1 ? 1 : workerCount * 2));
        // The buffers are allocated once and overwritten on every batch, so each filled cluster
        // must be written out before the next batch starts.
        byte[][] clusters = new byte[batchCapacity][];
        for (int index = 0; index < clusters.Length; index++)
        {
            clusters[index] = new byte[BluRayDiscParameters.PayloadBytesPerCluster];
        }

        ParallelOptions parallelOptions = new()
        {
            MaxDegreeOfParallelism = workerCount,
            CancellationToken = cancellationToken
        };
        uint offset = 0;
        while (offset < options.SectorCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last batch may be shorter than batchCapacity once the remaining clusters run
            // out.
            int clusterCount = (int)Math.Min((options.SectorCount - offset) / BluRayDiscParameters.SectorsPerCluster, (uint)batchCapacity);
            if (workerCount == 1 || clusterCount == 1)
            {
                FillCluster(clusters[0], options.Disc, options.StartSector + offset, mapping, cancellationToken);
            }
            else
            {
                // Each index fills its own buffer at its own sector offset, so workers share no
                // output, and Parallel.For returns only after all of them finish.
                Parallel.For(0, clusterCount, parallelOptions, index =>
                    FillCluster(clusters[index], options.Disc, options.StartSector + offset + (uint)(index * BluRayDiscParameters.SectorsPerCluster), mapping, cancellationToken));
            }

            // Writing happens on this thread in index order, which keeps the stream in sector
            // order whichever worker finished first.
            for (int index = 0; index < clusterCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.Write(clusters[index]);
                written += clusters[index].Length;
                progress?.Report(new BluRayStreamingProgress(written, options.ContentLength, stopwatch.Elapsed));
            }
            offset += (uint)(clusterCount * BluRayDiscParameters.SectorsPerCluster);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new BluRayStreamingSummary(options.StartSector, options.SectorCount, written, stopwatch.Elapsed);
    }

    private static void FillCluster(
        byte[] cluster,
        BluRayDiscParameters disc,
        uint firstSector,
        IBluRayPayloadMapping mapping,
        CancellationToken cancellationToken)
    {
        // The mask is built once from the cluster's first physical sector number and is XORed into
        // each of the cluster's sectors.
        uint firstPhysical = disc.GetPhysicalSectorNumber(firstSector);
        Span<byte> mask = stackalloc byte[BluRayDiscParameters.BytesPerSector];
        BluRayScrambler.FillMask(firstPhysical, mask);
        // When the batch mapping fills the whole cluster, the per-sector fill below is skipped and
        // only the mask is applied.
        bool filledCluster = mapping is IBluRayBatchPayloadMapping batch
            && batch.TryFillScrambledCluster(disc, firstSector, cluster, cancellationToken);
        for (int offset = 0; offset < BluRayDiscParameters.SectorsPerCluster; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Span<byte> sector = cluster.AsSpan(offset * BluRayDiscParameters.BytesPerSector, BluRayDiscParameters.BytesPerSector);
            if (!filledCluster)
            {
                // Clearing first means a mapping that writes only some bytes leaves zeros in the
                // rest, not data left over from the previous batch.
                sector.Clear();
                mapping.FillScrambledPayload(
                    new BluRaySectorContext(firstSector + (uint)offset, firstPhysical + (uint)offset, disc),
                    sector);
            }
            int index = 0;
            if (Vector.IsHardwareAccelerated)
            {
                // Processes whole Vector<byte> widths. The scalar loop below finishes any
                // remaining tail bytes, or the whole sector when SIMD is unavailable.
                for (; index <= sector.Length - Vector<byte>.Count; index += Vector<byte>.Count)
                {
                    var data = new Vector<byte>(sector[index..]);
                    var scrambleMask = new Vector<byte>(mask[index..]);
                    (data ^ scrambleMask).CopyTo(sector[index..]);
                }
            }
            for (; index < sector.Length; index++)
            {
                sector[index] ^= mask[index];
            }
        }
    }

    public static BluRayStreamingSummary GenerateFile(
        string outputPath,
        BluRayStreamingOptions options,
        IBluRayPayloadMapping mapping,
        IProgress<BluRayStreamingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Arguments and the range are checked before any file or directory is created, so bad
        // input leaves the disk untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        if (mapping is null)
        {
            throw new InvalidOperationException(PendingMappingMessage);
        }
        cancellationToken.ThrowIfCancellationRequested();

        BluRayStreamingSummary? summary = null;
        // summary is assigned inside the callback. If generation throws, the exception leaves
        // before the return statement, so a returned value has been set.
        BluRayOutputPublisher.Write(outputPath, stream =>
            summary = GenerateToStream(stream, options, mapping, progress, cancellationToken),
            cancellationToken);
        return summary!;
    }

    private static void Validate(
        Stream output,
        BluRayStreamingOptions options,
        IBluRayPayloadMapping? mapping,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        if (mapping is null)
        {
            throw new InvalidOperationException(PendingMappingMessage);
        }
        if (!output.CanWrite)
        {
            throw new ArgumentException("A writable output stream is required.", nameof(output));
        }
        cancellationToken.ThrowIfCancellationRequested();
    }
}

internal static class BluRayOutputPublisher
{
    internal static void Write(
        string outputPath,
        Action<Stream> write,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string fullPath = Path.GetFullPath(outputPath);
        string directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, hidden by a leading dot and made unique by a
        // GUID, so the final File.Move stays within one directory. CreateNew throws rather than
        // reuse an existing name.
        string partialPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.partial");
        try
        {
            using (FileStream stream = new(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                cancellationToken.ThrowIfCancellationRequested();
                // Flush(true) pushes buffered data through to the storage device before the file
                // is published.
                stream.Flush(true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Overwrites any existing target only after a complete write, so a cancellation or
            // failure earlier leaves the old target in place.
            File.Move(partialPath, fullPath, true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this deletes only what
            // a failure or cancellation left behind.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }
}
