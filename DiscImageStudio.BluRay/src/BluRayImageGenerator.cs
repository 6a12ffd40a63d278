/*
 * Turns a request into a Blu-ray ISO in a fixed order. Prepare validates the request and builds
 * the disc and filesystem plan before the image is read. Next the injected loader supplies the
 * raster, tone mapping reduces it to two levels, and BluRayImagePayloadMapping carries it into the
 * payload that BluRayIsoGenerator streams to the output. Metadata is saved after the ISO, a
 * summary line is returned, cancellation is checked between stages, and streaming progress is
 * throttled before it reaches the caller's reporter.
 */
using System.Numerics;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

/// <summary>Expands one validated greyscale image through the physical Blu-ray mapping.</summary>
/// <remarks>The raster is tone-mapped to two levels before it is mapped onto the disc.</remarks>
public sealed class BluRayImageGenerator
{
    /// <summary>
    /// Called once per Generate, after the plan is prepared, with the same cancellation token.
    /// </summary>
    private readonly Func<string, CancellationToken, BluRayGray8Raster> _imageLoader;

    /// <summary>Initialises a generator with an injected host image loader.</summary>
    public BluRayImageGenerator(Func<string, CancellationToken, BluRayGray8Raster> imageLoader)
    {
        ArgumentNullException.ThrowIfNull(imageLoader);
        _imageLoader = imageLoader;
    }

    /// <summary>Generates a Blu-ray-only ISO image.</summary>
    public DiscImageResult Generate(
        BluRayImageRequest request,
        IProgress<DiscJobProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Preparing first makes a bad request or unusable output path fail before the image load.
        BluRayIsoPlan plan = Prepare(request);
        cancellationToken.ThrowIfCancellationRequested();
        BluRayGray8Raster raster = _imageLoader(request.SourceImage, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The tone-mapped raster replaces the loaded one; Prepare has already required exactly two
        // tone levels.
        raster = BluRayToneMapping.Apply(raster, request.Tone, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // A BluRayRunLengthMapping is what enables the mapping's cluster-wide, vectorised and
        // parallel paths; InvertMapping selects the direction named in the summary text.
        var mapping = new BluRayImagePayloadMapping(
            request.Parameters,
            raster,
            new BluRayRunLengthMapping(request.InvertMapping));

        // Captured and advanced by the callback below; starting at zero lets the first report
        // through.
        TimeSpan nextProgressReport = TimeSpan.Zero;
        var loopProgress = new InlineProgress<BluRayStreamingProgress>(value =>
        {
            // Reports within 250 ms of the last forwarded one are dropped, except the one where
            // CompletedBytes equals TotalBytes, so completion is always forwarded; reports at 0,
            // 100 and 260 ms pass at 0 and 260.
            if (value.Elapsed < nextProgressReport && value.CompletedBytes != value.TotalBytes)
                return;

            nextProgressReport = value.Elapsed + TimeSpan.FromMilliseconds(250);
            progress?.Report(new DiscJobProgress(
                "bluray-data",
                "iso",
                $"BD {value.CompletedBytes}/{value.TotalBytes} bytes",
                value.Fraction,
                value.CompletedBytes,
                value.TotalBytes,
                value.Elapsed));
        });

        // The throttled reporter is passed here in place of the caller's.
        BluRayStreamingSummary summary = BluRayIsoGenerator.GenerateFile(
            request.OutputPath,
            plan,
            mapping,
            loopProgress,
            cancellationToken);

        // Built only after the ISO is written, stamped with the UTC time at that moment.
        BluRayIsoMetadata metadata = BluRayIsoMetadata.FromPlan(
            plan,
            request.SourceImage,
            request.OutputPath,
            request.InvertMapping,
            request.Tone,
            DateTimeOffset.UtcNow);
        metadata.Save(request.OutputPath);
        // A cancel arriving during metadata saving still throws, after both outputs exist.
        cancellationToken.ThrowIfCancellationRequested();

        string tone = request.InvertMapping
            ? "dark-to-6T / light-to-3T run-count bias"
            : "dark-to-3T / light-to-6T run-count bias";
        // The result carries the absolute path; the summary names UDF 2.01 only when the plan has
        // a filesystem and shows the last drawing sector inclusively.
        string outputPath = Path.GetFullPath(request.OutputPath);
        return new DiscImageResult(
            outputPath,
            $"BD {(plan.HasFileSystem ? "UDF 2.01" : "full-area drawing, no filesystem")}: {summary.BytesWritten} bytes, " +
            $"{request.Parameters.TotalSectors} sectors; {plan.FileCount} {(plan.FilesAtOuterRing ? "outer" : "inner")} files; " +
            $"drawing sectors {plan.DrawingStartSector}..{plan.DrawingEndSectorExclusive - 1}; {tone}.");
    }

    /// <summary>Builds and validates the disc and UDF structure without reading or creating the image pixels.</summary>
    internal static BluRayIsoPlan Prepare(BluRayImageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourceImage);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.OutputPath);

        string sourcePath = Path.GetFullPath(request.SourceImage);
        string outputPath = Path.GetFullPath(request.OutputPath);
        // Comparing full paths ignoring case catches relative or differently cased spellings of
        // one file.
        if (string.Equals(sourcePath, outputPath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Input and output paths must be different.");
        request.Parameters.Validate();
        request.Tone.Validate();
        // Only two-level tones pass, which Generate relies on when it tone-maps the raster.
        if (request.Tone.Levels != 2)
            throw new ArgumentException("BD image generation accepts only two tone levels.", nameof(request));

        BluRayIsoPlan plan = BluRayIsoGenerator.PrepareDrawing(
            request.Parameters,
            request.DataDirectory,
            request.VolumeLabel,
            filesAtOuterRing: request.FilesAtOuterRing);
        // The output path is checked against the finished plan, so this must follow
        // PrepareDrawing.
        BluRayIsoGenerator.ValidateOutputPath(request.OutputPath, plan);
        return plan;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a captured synchronisation context, this runs the
    /// action directly on the reporting thread, so the throttle state is updated before the next
    /// report is handled.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public InlineProgress(Action<T> report) => _report = report;

        public void Report(T value) => _report(value);
    }
}
