/*
 * Exposes a Blu-ray BD-R module that turns a named command and its `--name value` arguments into
 * one of four jobs: a geometry report, a raw constant-byte payload probe, a single-cluster ECC
 * encode, or a full picture-driven ISO. `ExecuteAsync` runs the synchronous `Execute` on the
 * thread pool. `Execute` parses the arguments against the command's own option list, merges in the
 * requested output path and checks required options. It then handles `bd-encode` before any disc
 * geometry is built, because that command takes no geometry options. The other three commands
 * share one `BluRayDiscParameters` built from the preset plus overrides, and then branch by
 * command name, with `bd-probe` as the fall-through.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using DiscImageStudio.BluRay.Encoding;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

/// <summary>Portable Blu-ray BD-R module boundary with explicit scrambled-byte probing.</summary>
/// <param name="imageLoader">Optional controlled raster loader supplied by an application composition root.</param>
public sealed class BluRayDiscModule(Func<string, CancellationToken, BluRayGray8Raster>? imageLoader = null) : IOpticalDiscModule
{
    /// <summary>Distinct Blu-ray technology ID for the picture-driven data pipeline.</summary>
    public const string ModuleId = "bluray-data";

    /// <summary>
    /// Stays null unless a composition root supplies it; without it `bd-generate` can only validate
    /// its request and return a non-zero code.
    /// </summary>
    private readonly Func<string, CancellationToken, BluRayGray8Raster>? _imageLoader = imageLoader;

    /// <summary>Technology descriptor exposed to frontends and project schemas.</summary>
    public DiscModuleDescriptor Descriptor { get; } = new(
        ModuleId,
        "Blu-ray BD-R",
        OpticalDiscFamily.BluRay,
        "ISO/IEC 30190 single-layer BD-R image generation using 3T/6T run-count bias, payload probes and ECC diagnostics.",
        true,
        [
            new DiscCommandDescriptor("bd-info", "BD-R parameters", "Describe nominal BD-R geometry; optionally export JSON.",
                DiscModuleCapabilities.None, [.. GeometryOptions, new("output", "JSON output", DiscOptionValueType.OutputFile),
                    new("invert", "Swap 3T/6T assignment", DiscOptionValueType.Boolean, false, "false")]),
            new DiscCommandDescriptor("bd-probe", "BD-R payload probe", "Export raw user sectors for an explicit scrambled-byte probe (no filesystem).",
                DiscModuleCapabilities.RawTrackGeneration,
                [.. GeometryOptions, new("output", "Payload output", DiscOptionValueType.OutputFile, Required: true),
                    new("start-sector", "First sector", DiscOptionValueType.Integer, false, "0"),
                    new("sectors", "Sector count", DiscOptionValueType.Integer, false, "32"),
                    new("byte", "Scrambled byte", DiscOptionValueType.String, Required: true)]),
            new DiscCommandDescriptor("bd-encode", "BD-R ECC diagnostic", "Encode exactly 65536 payload bytes into 76880 ECC bytes; not a burn image.",
                DiscModuleCapabilities.ErrorCorrectionEncoding,
                [new("input", "Payload cluster", DiscOptionValueType.InputFile, true),
                    new("output", "ECC cluster", DiscOptionValueType.OutputFile, true),
                    new("psn", "First physical sector", DiscOptionValueType.String, false, "0x100000")]),
            new DiscCommandDescriptor("bd-generate", "BD-R picture generation", "Draw the full user-data area; selecting a files directory adds a UDF 2.01 filesystem at the inner or outer ring.",
                DiscModuleCapabilities.DataImageGeneration | DiscModuleCapabilities.HybridFilesystem,
                [.. GeometryOptions, new("input", "Source image", DiscOptionValueType.InputFile, true),
                    new("output", "ISO output", DiscOptionValueType.OutputFile, true),
                    new("data-dir", "Files directory", DiscOptionValueType.InputFolder),
                    new("file-position", "File placement", DiscOptionValueType.Choice, false, "inner", null, ["inner", "outer"]),
                    new("volume-label", "ISO volume label", DiscOptionValueType.String, false, "BD_IMAGE"),
                    new("invert", "Swap 3T/6T assignment", DiscOptionValueType.Boolean, false, "false"),
                    new("tone-dither", "Dither strength 0..1", DiscOptionValueType.Decimal, false, "0"),
                    new("tone-levels", "Tone levels (BD is binary)", DiscOptionValueType.Integer, false, "2"),
                    new("tone-brightness", "Brightness offset -64..64", DiscOptionValueType.Decimal, false, "0"),
                    new("tone-gamma", "sRGB linearization", DiscOptionValueType.Boolean, false, "false")])
        ]);

    /// <summary>Disc geometry options shared by the disc-level commands.</summary>
    private static readonly DiscOptionDefinition[] GeometryOptions =
    [
        new("preset", "BD-R preset", DiscOptionValueType.Choice, false, "bd-r-sl-25gb",
            null, [.. BluRayDiscPreset.BuiltIn.Select(static preset => preset.Id)]),
        new("total-sectors", "Disc total sectors", DiscOptionValueType.Integer, false, "12219392"),
        new("r0", "Inner radius", DiscOptionValueType.Decimal, false, "24", "mm"),
        new("r1", "Outer radius", DiscOptionValueType.Decimal, false, "58", "mm"),
        new("start-angle", "Start angle", DiscOptionValueType.Decimal, false, "0", "degrees"),
        new("pitch-linear", "Linear radial pitch coefficient", DiscOptionValueType.Decimal, false, "0"),
        new("pitch-quadratic", "Quadratic radial pitch coefficient", DiscOptionValueType.Decimal, false, "0"),
        new("pitch-cubic", "Cubic radial pitch coefficient", DiscOptionValueType.Decimal, false, "0")
    ];

    /// <inheritdoc />
    public Task<DiscJobResult> ExecuteAsync(DiscJobRequest request, IProgress<DiscJobProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Argument and cancellation checks run on the caller's thread, so a null request or an
        // already-cancelled token fails before any work is scheduled.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The token is passed both to `Task.Run`, which skips a job cancelled before it starts,
        // and to `Execute`, which checks it between its own steps.
        return Task.Run(() => Execute(request, progress, cancellationToken), cancellationToken);
    }

    private DiscJobResult Execute(DiscJobRequest request, IProgress<DiscJobProgress>? progress, CancellationToken token)
    {
        // Command names are matched case-sensitively against the descriptor, unlike option names,
        // which `Parse` matches case-insensitively.
        var command = Descriptor.Commands.FirstOrDefault(c => c.Name == request.Command) ?? throw new ArgumentException($"Unknown Blu-ray command '{request.Command}'.");
        var options = Parse(request.Arguments, command);
        // The request's output path is used only when the arguments gave no `--output`, so an
        // explicit argument wins. It is added after parsing, so it skips the empty-value check in
        // `Parse`, which the whitespace check below covers instead.
        if (request.RequestedOutputPath is not null && !options.ContainsKey("output")) options["output"] = request.RequestedOutputPath;
        // Runs after the output merge, so a required `--output` can be satisfied by
        // `RequestedOutputPath` alone.
        foreach (var required in command.Options.Where(static o => o.Required)) if (!options.ContainsKey(required.Name)) throw new ArgumentException($"Missing --{required.Name}.");
        // Output stays null only for `bd-info`, where it is optional; every other command marks it
        // required, which is why later code uses `output!`.
        var output = options.GetValueOrDefault("output"); if (output is not null) ArgumentException.ThrowIfNullOrWhiteSpace(output);
        if (command.Name == "bd-encode")
        {
            var input = options["input"];
            // Both paths are made absolute and compared case-insensitively, so for example `a.bin`
            // and `./A.BIN` in the same folder are rejected as one file.
            if (Path.GetFullPath(input).Equals(Path.GetFullPath(output!), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Input and output paths must be different.");
            // Accepts decimal or `0x` hex, so `--psn 1048576` and the default `0x100000` give the
            // same sector.
            var psn = UInt(options.GetValueOrDefault("psn", "0x100000"), "psn");
            // The PSN must lie in 0x100000..0xCA73E0 and be a multiple of the cluster size, so the
            // encoder always starts on a whole data-zone cluster.
            if (psn is < 0x0010_0000 or > 0x00CA_73E0 || psn % BluRayDiscParameters.SectorsPerCluster != 0)
                throw new ArgumentOutOfRangeException("psn", "PSN must start a complete, aligned BD-R data-zone cluster.");
            var payload = new byte[BluRayDiscParameters.PayloadBytesPerCluster];
            // The length is checked before reading, so a short or long file fails without partial
            // work. `ReadExactly` then fills the whole cluster buffer.
            using (var stream = File.OpenRead(input)) { if (stream.Length != payload.Length) throw new ArgumentException("bd-encode input must contain exactly 65536 bytes (32 user sectors)."); stream.ReadExactly(payload); }
            token.ThrowIfCancellationRequested();
            // The result is written as-is through the publisher. The summary states its length and
            // that it is not a burnable image.
            var encoded = BluRayEccEncoder.Encode(payload, psn);
            BluRayOutputPublisher.Write(output!, stream => stream.Write(encoded), token);
            return new DiscJobResult(Descriptor.Id, command.Name, 0, $"BD ECC diagnostic: {encoded.Length} bytes; no 17PP/RUB or filesystem in this file.", Path.GetFullPath(output!));
        }
        // Options named by `GeometryOptions` override the preset field by field; any option left
        // out falls back to the preset's nominal value, and the layer count always comes from the
        // preset.
        var preset = BluRayDiscPreset.Find(options.GetValueOrDefault("preset", "bd-r-sl-25gb"));
        var nominal = preset.CreateParameters();
        var disc = new BluRayDiscParameters(
            options.TryGetValue("total-sectors", out var total) ? UInt(total, "total-sectors") : preset.TotalSectors,
            preset.LayerCount,
            options.TryGetValue("r0", out var r0) ? Number(r0, "r0") : nominal.InnerRadiusMm,
            options.TryGetValue("r1", out var r1) ? Number(r1, "r1") : nominal.OuterRadiusMm,
            options.TryGetValue("start-angle", out var angle) ? Number(angle, "start-angle") : nominal.StartAngleDegrees,
            options.TryGetValue("pitch-linear", out var linear) ? Number(linear, "pitch-linear") : nominal.PitchLinear,
            options.TryGetValue("pitch-quadratic", out var quadratic) ? Number(quadratic, "pitch-quadratic") : nominal.PitchQuadratic,
            options.TryGetValue("pitch-cubic", out var cubic) ? Number(cubic, "pitch-cubic") : nominal.PitchCubic);
        // Validation runs before any branch, so `bd-info`, `bd-generate` and `bd-probe` all reject
        // inconsistent geometry before writing anything.
        disc.Validate();
        if (command.Name == "bd-info")
        {
            // Without `--invert` the preset decides which run length gets which scrambled byte.
            var invert = options.TryGetValue("invert", out var invertText) ? Boolean(invertText, "invert") : preset.InvertMapping;
            // When inverted, the two run entries swap their scrambled bytes, so the 3T symbol
            // reports the 6T byte and the reverse. Layer boundaries list the physical sector of
            // each layer's first logical sector, at `layer * SectorsPerLayer`.
            var json = JsonSerializer.Serialize(new
            {
                standard = "ISO/IEC 30190:2021",
                preset = preset.Id,
                msbPolicy = "enabled",
                disc,
                runCountAssignment = new
                {
                    synthesis = "3T/6T run-count bias",
                    meanItu = 128,
                    binaryThreeTSymbol = new { run = invert ? "6T" : "3T", scrambledByte = $"0x{(invert ? BluRayRunLengthMapping.SixTByte : BluRayRunLengthMapping.ThreeTByte):X2}" },
                    binarySixTSymbol = new { run = invert ? "3T" : "6T", scrambledByte = $"0x{(invert ? BluRayRunLengthMapping.ThreeTByte : BluRayRunLengthMapping.SixTByte):X2}" },
                    invert,
                    synthesisOnly = true,
                    note = "Run-count bias is not an optical-reflectance calibration."
                },
                userSectorBytes = BluRayDiscParameters.BytesPerSector,
                encodingClusterSectors = BluRayDiscParameters.SectorsPerCluster,
                channelBitsPerCluster = BluRayDiscParameters.ChannelBitsPerRecordingUnit,
                channelBitLengthNanometers = BluRayDiscParameters.ChannelBitLengthNm,
                nominalTrackPitchMicrometers = BluRayDiscParameters.NominalTrackPitchMicrometers,
                effectiveTrackPitchMicrometers = new BluRayTrackGeometry(disc).EffectiveTrackPitchMicrometers,
                limitations = "Nominal data zones; drive spare areas and defect remapping require calibration.",
                layerBoundaryPhysicalSectors = Enumerable.Range(0, disc.LayerCount).Select(layer => disc.GetPhysicalSectorNumber((uint)(layer * BluRayDiscParameters.SectorsPerLayer))).ToArray()
            }, new JsonSerializerOptions { WriteIndented = true });
            // The JSON text is parsed back into a `JsonElement` and streamed out indented, so the
            // file carries the same content as the returned summary.
            if (output is not null) BluRayOutputPublisher.Write(output, stream => JsonSerializer.Serialize(stream, JsonSerializer.Deserialize<JsonElement>(json), new JsonSerializerOptions { WriteIndented = true }), token);
            // The JSON itself is the job message, so callers get the report even when no file was
            // requested.
            return new DiscJobResult(Descriptor.Id, command.Name, 0, json, output is null ? null : Path.GetFullPath(output));
        }
        if (command.Name == "bd-generate")
        {
            var invert = options.TryGetValue("invert", out var invertText) ? Boolean(invertText, "invert") : preset.InvertMapping;
            // `inner` maps to false and `outer` to true. Any other text throws here, although the
            // descriptor lists only those two choices, because `Parse` does not check choice
            // values.
            var fileRingPosition = options.GetValueOrDefault("file-position", "inner") switch
            {
                "inner" => false,
                "outer" => true,
                _ => throw new ArgumentException("--file-position must be inner or outer.")
            };
            // A value that does not fit `int` wraps when cast, but the check below rejects
            // anything other than 2 either way.
            var levels = options.TryGetValue("tone-levels", out var levelsText) ? (int)UInt(levelsText, "tone-levels") : 2;
            var tone = new ToneProfile(options.TryGetValue("tone-dither", out var ditherText) ? Number(ditherText, "tone-dither") : 0D,
                levels,
                options.TryGetValue("tone-brightness", out var brightnessText) ? Number(brightnessText, "tone-brightness") : 0D,
                options.TryGetValue("tone-gamma", out var gammaText) && Boolean(gammaText, "tone-gamma"));
            // The profile's own range checks run before the binary-only rule, so an out-of-range
            // dither or brightness is reported first.
            tone.Validate("tone");
            if (levels != 2) throw new ArgumentException("bd-generate accepts only --tone-levels 2.");
            var imageRequest = new BluRayImageRequest(
                options["input"], output!, disc, tone, invert,
                options.GetValueOrDefault("data-dir"),
                options.GetValueOrDefault("volume-label", "BD_IMAGE"),
                fileRingPosition);
            // With no loader, the request is still prepared so that bad geometry, output or
            // data-dir input fails with its real error. Only a valid request reaches the code-2
            // result with no output path.
            if (_imageLoader is null)
            {
                // Validate geometry, output choice and optional file tree before failing.
                BluRayImageGenerator.Prepare(imageRequest);
                token.ThrowIfCancellationRequested();
                return new DiscJobResult(Descriptor.Id, command.Name, 2, "BD picture generation requires an image loader. Run bd-generate through the application or provide a BluRayGray8Raster loader.", null);
            }
            // The generator receives the raw job progress sink; unlike the probe branch, no
            // throttling is added here.
            var generated = new BluRayImageGenerator(_imageLoader).Generate(imageRequest, progress, token);
            return new DiscJobResult(Descriptor.Id, command.Name, 0, generated.Summary, generated.OutputPath);
        }
        // Reaching this point means the command is `bd-probe`, the only one left after the
        // branches above.
        var start = UInt(options.GetValueOrDefault("start-sector", "0"), "start-sector");
        // For example, with the default 12219392 total sectors the last accepted start is
        // 12219391; range checks that also involve the count are left to
        // `streamingOptions.Validate`.
        if (start >= disc.TotalSectors) throw new ArgumentOutOfRangeException("start-sector", "First sector must be inside the disc.");
        // Without `--sectors` the probe covers exactly one encoding cluster.
        var count = options.TryGetValue("sectors", out var sectorsText) ? UInt(sectorsText, "sectors") : BluRayDiscParameters.SectorsPerCluster;
        var streamingOptions = new BluRayStreamingOptions(disc, start, count); streamingOptions.Validate();
        // `0x80` and `128` parse the same. Values above 255 are rejected here because the cast
        // below would otherwise truncate them.
        var probe = UInt(options["byte"], "byte"); if (probe > 0xFF) throw new ArgumentOutOfRangeException("byte", "Probe byte must be 0..255 or 0x00..0xFF.");
        var mapping = new BluRayConstantByteMapping((byte)probe);
        // The label calls the value a scrambled byte, not a tone, because the constant mapping
        // writes it raw.
        var probeLabel = $"scrambled byte 0x{probe:X2}; no black/white interpretation";
        // Report at most about four times a second; preserve explicit final 100%.
        var nextProgressReport = TimeSpan.Zero;
        // `InlineProgress` calls the callback directly on the reporting thread. The throttle field
        // captured here is therefore read and updated in the order reports arrive.
        var progressSink = new InlineProgress<BluRayStreamingProgress>(p =>
        {
            // Reports are dropped until the elapsed time reaches the next slot, unless the byte
            // count is complete. For example, a report at 0 ms sets the next slot to 250 ms, one
            // at 100 ms is dropped, and one at 260 ms passes and moves the slot to 510 ms.
            if (p.Elapsed < nextProgressReport && p.CompletedBytes != p.TotalBytes) return;
            nextProgressReport = p.Elapsed + TimeSpan.FromMilliseconds(250);
            progress?.Report(new DiscJobProgress(Descriptor.Id, "payload", $"BD {p.CompletedBytes}/{p.TotalBytes} bytes", p.Fraction, p.CompletedBytes, p.TotalBytes, p.Elapsed));
        });
        var summary = BluRayStreamingGenerator.GenerateFile(output!, streamingOptions, mapping, progressSink, token);
        // The summary range is inclusive: start 0 with 32 sectors reads `sectors 0..31`.
        return new DiscJobResult(Descriptor.Id, command.Name, 0, $"BD probe: {summary.BytesWritten} raw payload bytes, sectors {start}..{start + count - 1}; {probeLabel}. No filesystem.", Path.GetFullPath(output!));
    }

    /// <summary>
    /// Builds a case-insensitive map from option name to value. Every token must be `--name=value`,
    /// or `--name` followed by a value token that does not start with `--`.
    /// </summary>
    private static Dictionary<string, string> Parse(IReadOnlyList<string> args, DiscCommandDescriptor command)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only options declared by this command are accepted, so for example `--byte` passed to
        // `bd-info` is an unknown option.
        var names = command.Options.Select(static o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Count; i++)
        {
            var item = args[i]; if (!item.StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException($"Expected a named option, got '{item}'.");
            var equals = item.IndexOf('='); var name = equals < 0 ? item[2..] : item[2..equals];
            // Checked before the unknown-option test so that `bd-generate` gets a message pointing
            // to `--total-sectors` and `bd-probe` instead of a generic error.
            if (command.Name == "bd-generate" && (name.Equals("sectors", StringComparison.OrdinalIgnoreCase) || name.Equals("start-sector", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("bd-generate now outputs a complete ISO. Use --total-sectors for disc capacity; raw ranges remain available in bd-probe.");
            if (!names.Contains(name)) throw new ArgumentException($"Unknown option --{name} for {command.Name}.");
            string value;
            // Splitting at the first `=` keeps any later `=` characters in the value.
            if (equals >= 0) value = item[(equals + 1)..];
            else if (i + 1 < args.Count && !args[++i].StartsWith("--", StringComparison.Ordinal)) value = args[i];
            else throw new ArgumentException($"Missing value for --{name}.");
            // An empty or blank value such as `--byte=` is rejected. Because the map ignores case,
            // `--Byte` after `--byte` counts as a duplicate.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"Empty value for --{name}."); if (!values.TryAdd(name, value)) throw new ArgumentException($"Duplicate option --{name}.");
        }
        return values;
    }
    /// <summary>
    /// Accepts plain decimal digits or a `0x`/`0X` prefix followed by hex digits.
    /// `NumberStyles.None` rejects signs, spaces and separators, so `-1`, ` 5` and a bare `0x` all
    /// fail, and values above `uint.MaxValue` fail instead of wrapping.
    /// </summary>
    private static uint UInt(string value, string name)
    {
        var hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!uint.TryParse(hex ? value[2..] : value, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out var n)) throw new ArgumentException($"--{name} must be an unsigned integer (decimal or 0x hex).");
        return n;
    }
    /// <summary>
    /// Parses in the invariant culture, so `0.5` works and `0,5` fails on every locale. Infinity
    /// and NaN text parse but are then rejected as not finite.
    /// </summary>
    private static double Number(string value, string name) => !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n) ? throw new ArgumentException($"--{name} must be a finite number.") : n;
    /// <summary>
    /// Uses `bool.TryParse`, so only `true` or `false` in any letter case is accepted; `1` and
    /// `yes` fail.
    /// </summary>
    private static bool Boolean(string value, string name) => bool.TryParse(value, out var n) ? n : throw new ArgumentException($"--{name} must be true or false.");

    /// <summary>Synchronous progress adapter; validation happens before any long loop.</summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Forwards each value straight to the callback with no capture of a synchronization
        /// context, so reports run on the same thread and in call order.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
