/*
 * Runs four Blu-ray BD-R commands behind IOpticalDiscModule and picks the one to run by the
 * request's command name. ExecuteAsync moves the work onto a thread-pool task. Execute parses the
 * arguments against that command's declared options, checks the required ones, and then branches.
 * bd-encode turns one 65536-byte cluster into an ECC cluster. The other commands build
 * BluRayDiscParameters from a preset plus overrides: bd-info returns JSON, bd-probe streams one
 * constant scrambled byte over a sector range, and bd-generate tone-maps a loaded raster into a
 * full ISO and then saves metadata. Progress from the generators is throttled to roughly one
 * report per 250 ms.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DiscImageStudio.BluRay.Encoding;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

public sealed class BluRayDiscModule : IOpticalDiscModule
{
    /// <summary>
    /// Shared by bd-info, bd-probe and bd-generate through collection spreads. Execute never reads
    /// these default strings: when an option is absent, it falls back to the preset's own values or
    /// to literals in its own code.
    /// </summary>
    private static readonly DiscOptionDefinition[] GeometryOptions =
    [
        new("preset", "BD-R preset", DiscOptionValueType.Enum, false, "bd-r-sl-25gb",
            AllowedValues: BluRayDiscPreset.BuiltIn.Select(preset => preset.Id).ToArray()),
        new("total-sectors", "Disc total sectors", DiscOptionValueType.UnsignedInteger, false, "12219392"),
        new("r0", "Inner radius", DiscOptionValueType.Number, false, "24", "mm"),
        new("r1", "Outer radius", DiscOptionValueType.Number, false, "58", "mm"),
        new("start-angle", "Start angle", DiscOptionValueType.Number, false, "0", "degrees")
    ];
    /// <summary>
    /// When this is null, bd-generate returns a result with code 2 instead of throwing. The other
    /// commands do not need it.
    /// </summary>
    private readonly Func<string, CancellationToken, BluRayGray8Raster>? _imageLoader;

    public BluRayDiscModule(Func<string, CancellationToken, BluRayGray8Raster>? imageLoader = null)
    {
        // Execute finds the command by its Name here, and Parse only accepts option names listed
        // for that command. An option must therefore be declared here before it can be passed.
        Descriptor = new DiscModuleDescriptor(
            "bluray-data", "Blu-ray BD-R", OpticalDiscFamily.BluRay,
            "ISO/IEC 30190 single-layer BD-R image generation using 3T/6T run-count bias, payload probes and ECC diagnostics.", true,
            [
                new("bd-info", "BD-R parameters", "Describe nominal BD-R geometry; optionally export JSON.", DiscModuleCapabilities.None,
                    [.. GeometryOptions, new("output", "JSON output", DiscOptionValueType.OutputFile), new("invert", "Swap 3T/6T assignment", DiscOptionValueType.Boolean, false, "false")]),
                new("bd-probe", "BD-R payload probe", "Export raw user sectors for an explicit scrambled-byte probe (no filesystem).", DiscModuleCapabilities.WritesImage,
                    [.. GeometryOptions, new("output", "Payload output", DiscOptionValueType.OutputFile, true),
                     new("start-sector", "First sector", DiscOptionValueType.UnsignedInteger, false, "0"),
                     new("sectors", "Sector count", DiscOptionValueType.UnsignedInteger, false, "32"),
                     new("byte", "Scrambled byte", DiscOptionValueType.String, true)]),
                new("bd-encode", "BD-R ECC diagnostic", "Encode exactly 65536 payload bytes into 76880 ECC bytes; not a burn image.", DiscModuleCapabilities.WritesDiagnostics,
                    [new("input", "Payload cluster", DiscOptionValueType.InputFile, true), new("output", "ECC cluster", DiscOptionValueType.OutputFile, true), new("psn", "First physical sector", DiscOptionValueType.String, false, "0x100000")]),
                new("bd-generate", "BD-R picture generation", "Draw the full user-data area; selecting a files directory adds a UDF 2.01 filesystem at the inner or outer ring.", DiscModuleCapabilities.WritesImage,
                    [.. GeometryOptions, new("input", "Source image", DiscOptionValueType.InputFile, true), new("output", "ISO output", DiscOptionValueType.OutputFile, true),
                     new("data-dir", "Files directory", DiscOptionValueType.Folder), new("file-position", "File placement", DiscOptionValueType.Enum, false, "inner", AllowedValues: ["inner", "outer"]), new("volume-label", "ISO volume label", DiscOptionValueType.String, false, "BD_IMAGE"),
                     new("invert", "Swap 3T/6T assignment", DiscOptionValueType.Boolean, false, "false"),
                     new("tone-dither", "Dither strength 0..1", DiscOptionValueType.Number, false, "0"), new("tone-levels", "Tone levels (BD is binary)", DiscOptionValueType.UnsignedInteger, false, "2"), new("tone-brightness", "Brightness offset -64..64", DiscOptionValueType.Number, false, "0"), new("tone-gamma", "sRGB linearization", DiscOptionValueType.Boolean, false, "false")])
            ]);
        _imageLoader = imageLoader;
    }

    public DiscModuleDescriptor Descriptor { get; }

    public Task<DiscJobResult> ExecuteAsync(DiscJobRequest request, IProgress<DiscJobProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // These checks run before Task.Run, so a null request or an already-cancelled token throws
        // to the caller instead of faulting the returned task.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => Execute(request, progress, cancellationToken), cancellationToken);
    }

    private DiscJobResult Execute(DiscJobRequest request, IProgress<DiscJobProgress>? progress, CancellationToken token)
    {
        // The command name match is case-sensitive, while option names in Parse are matched
        // case-insensitively.
        var command = Descriptor.Commands.FirstOrDefault(c => c.Name == request.Command)
            ?? throw new ArgumentException($"Unknown Blu-ray command '{request.Command}'.");
        var values = Parse(request.Arguments, command);
        // An explicit --output wins over RequestedOutputPath. This fill happens before the
        // required-option check, so a required output can come from the request alone.
        if (request.RequestedOutputPath is not null && !values.ContainsKey("output")) values["output"] = request.RequestedOutputPath;
        foreach (var option in command.Options.Where(o => o.Required)) if (!values.ContainsKey(option.Name)) throw new ArgumentException($"Missing --{option.Name}.");
        // Parse already rejects blank values, so this check mainly covers a blank
        // RequestedOutputPath.
        var output = values.GetValueOrDefault("output"); if (output is not null) ArgumentException.ThrowIfNullOrWhiteSpace(output, "output");

        if (command.Name == "bd-encode")
        {
            var input = values["input"];
            // Both paths are compared as full paths with case ignored. A relative or differently
            // cased spelling of the same file is refused before anything is read or overwritten.
            if (Path.GetFullPath(input).Equals(Path.GetFullPath(output!), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Input and output paths must be different.");
            // The PSN must be a multiple of 32 inside [0x100000, 13267936]. The top bound is
            // 0x100000 + 12219392 − 32, the start of the last 32-sector cluster. For example,
            // 0x100020 passes, while 0x100010 (remainder 16) is rejected.
            var psn = UInt(values.GetValueOrDefault("psn", "0x100000"), "psn"); if (psn is < 1048576 or > 13267936 || psn % 32 != 0) throw new ArgumentOutOfRangeException(nameof(psn), "PSN must start a complete, aligned BD-R data-zone cluster.");
            // The length is checked before reading, so a short or long file is refused and
            // ReadExactly always fills all 65536 bytes.
            byte[] user = new byte[65536]; using (var stream = File.OpenRead(input)) { if (stream.Length != user.Length) throw new ArgumentException("bd-encode input must contain exactly 65536 bytes (32 user sectors)."); stream.ReadExactly(user); }
            // The whole ECC cluster is built in memory, and only then handed to the publisher's
            // write callback.
            token.ThrowIfCancellationRequested(); var encoded = BluRayEccEncoder.Encode(user, psn); BluRayOutputPublisher.Write(output!, stream => stream.Write(encoded), token);
            return new DiscJobResult(Descriptor.Id, command.Name, 0, $"BD ECC diagnostic: {encoded.Length} bytes; no 17PP/RUB or filesystem in this file.", Path.GetFullPath(output!));
        }

        // The layer count always comes from the preset. Total sectors, radii and start angle can
        // each be overridden separately.
        var preset = BluRayDiscPreset.Find(values.GetValueOrDefault("preset", "bd-r-sl-25gb"));
        var configuredDisc = preset.CreateParameters();
        var disc = new BluRayDiscParameters(values.TryGetValue("total-sectors", out var s) ? UInt(s, "total-sectors") : preset.TotalSectors, preset.LayerCount,
            values.TryGetValue("r0", out var r0) ? Number(r0, "r0") : configuredDisc.InnerRadiusMm,
            values.TryGetValue("r1", out var r1) ? Number(r1, "r1") : configuredDisc.OuterRadiusMm,
            values.TryGetValue("start-angle", out var a) ? Number(a, "start-angle") : configuredDisc.StartAngleDegrees);
        // The disc is validated once here, before bd-info, bd-probe or bd-generate uses it.
        disc.Validate();
        if (command.Name == "bd-info")
        {
            // Without --invert, the preset's InvertMapping decides which run class carries the one
            // bit.
            var invert = values.TryGetValue("invert", out var iv) ? Boolean(iv, "invert") : preset.InvertMapping;
            // With invert false, a one bit is 3T with codeword 0xAA and a zero bit is 6T with
            // 0x44; true swaps both pairs. internalTrackStartPsns holds one entry per layer,
            // mapping user sector layer × 12219392 to its PSN.
            string json = JsonSerializer.Serialize(new { standard = "ISO/IEC 30190:2021", preset = preset.Id, fieldOfWrite = "enabled", disc, payloadMapping = new { modulation = "3T/6T run-count bias", locationSectors = 128, nominalOneBit = new { classification = invert ? "6T" : "3T",
                runCodeword = $"0x{(invert ? 0x44 : 0xAA):X2}" }, nominalZeroBit = new { classification = invert ? "3T" : "6T", runCodeword = $"0x{(invert ? 0xAA : 0x44):X2}" }, invert, opticalMeaningValidated = true, note = "Run-count bias is not an optical-reflectance calibration." }, dataExtentStartBytes = 2048, eccBlockSectors = 32, spiralPeriod = 962136,
                rotationRpmApproximate = 74.5, synchronizedFrameClockHz = 0.32, effectiveTrackPitchMicrometers = new BluRayTrackGeometry(disc).EffectiveTrackPitchMicrometers, geometry = "Nominal data zones; drive spare areas and defect remapping require calibration.", internalTrackStartPsns = Enumerable.Range(0, disc.LayerCount).Select(layer => disc.GetPhysicalSectorNumber((uint)layer * 12219392)).ToArray() }, new JsonSerializerOptions { WriteIndented = true });
            // The JSON text is parsed back into a JsonElement and serialised to the stream with
            // indentation, so the file gets the same indented form as the returned text.
            if (output is not null) BluRayOutputPublisher.Write(output, stream => JsonSerializer.Serialize(stream, JsonSerializer.Deserialize<JsonElement>(json), new JsonSerializerOptions { WriteIndented = true }), token);
            return new DiscJobResult(Descriptor.Id, command.Name, 0, json, output is null ? null : Path.GetFullPath(output!));
        }

        bool isPicture = command.Name == "bd-generate";
        // bd-generate always starts at sector 0, because Parse rejects --start-sector for it.
        uint start = isPicture ? 0 : UInt(values.GetValueOrDefault("start-sector", "0"), "start-sector"); if (start >= disc.TotalSectors) throw new ArgumentOutOfRangeException("start-sector", "First sector must be inside the disc.");
        // bd-generate cannot receive --sectors, so it covers all TotalSectors. bd-probe defaults
        // to 32 sectors, one ECC cluster.
        uint sectors = values.TryGetValue("sectors", out var c) ? UInt(c, "sectors") : isPicture ? disc.TotalSectors : 32;
        // The options are validated for both commands, but only the probe path passes them to a
        // generator.
        var options = new BluRayStreamingOptions(disc, start, sectors); options.Validate();
        BluRayIsoPlan? picturePlan = null;
        bool invertPicture = false;
        var tone = ToneProfile.LegacyBinary;
        IBluRayPayloadMapping mapping;
        string description;
        if (isPicture)
        {
            var source = values["input"]; if (Path.GetFullPath(source).Equals(Path.GetFullPath(output!), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Input and output paths must be different.");
            invertPicture = values.TryGetValue("invert", out var invertText) ? Boolean(invertText, "invert") : preset.InvertMapping;
            // The value match is case-sensitive, so "Outer" is rejected even though option names
            // are not.
            bool outerFiles = values.GetValueOrDefault("file-position", "inner") switch { "inner" => false, "outer" => true, _ => throw new ArgumentException("--file-position must be inner or outer.") };
            picturePlan = BluRayIsoGenerator.PrepareDrawing(disc, values.GetValueOrDefault("data-dir"), values.GetValueOrDefault("volume-label", "BD_IMAGE"), null, outerFiles);
            // The output path is checked against the plan before the source image is loaded, so a
            // bad output fails before the costly load.
            BluRayIsoGenerator.ValidateOutputPath(output!, picturePlan); token.ThrowIfCancellationRequested();
            if (_imageLoader is null) return new DiscJobResult(Descriptor.Id, command.Name, 2, "BD picture generation requires an image loader. Run bd-generate through the application or provide a BluRayGray8Raster loader.");
            var raster = _imageLoader(source, token); token.ThrowIfCancellationRequested();
            // The unchecked cast wraps large values: 4294967295 becomes −1, which validation or
            // the levels check below then rejects.
            var levels = values.TryGetValue("tone-levels", out var toneLevels) ? unchecked((int)UInt(toneLevels, "tone-levels")) : 2;
            tone = new ToneProfile(values.TryGetValue("tone-dither", out var td) ? Number(td, "tone-dither") : 0,
                levels, values.TryGetValue("tone-brightness", out var tb) ? Number(tb, "tone-brightness") : 0,
                values.TryGetValue("tone-gamma", out var tg) && Boolean(tg, "tone-gamma"));
            tone.Validate("tone");
            // Tone.Validate runs first, so its own error can appear before this binary-only check.
            if (levels != 2) throw new ArgumentException("bd-generate accepts only --tone-levels 2.");
            raster = BluRayToneMapping.Apply(raster, tone, token); token.ThrowIfCancellationRequested();
            // The raster decides each payload region's dark or light value, and the run-length
            // mapping turns that into a 3T or 6T bias, swapped when invertPicture is set.
            mapping = new BluRayImagePayloadMapping(disc, raster, new BluRayRunLengthMapping(invertPicture));
            description = invertPicture ? "dark-to-6T / light-to-3T run-count bias" : "dark-to-3T / light-to-6T run-count bias";
        }
        else
        {
            // UInt accepts decimal or 0x hex, and this bound keeps the byte cast from truncating.
            // For example, "0x1FF" (511) is rejected.
            var raw = UInt(values["byte"], "byte"); if (raw > 255) throw new ArgumentOutOfRangeException("byte", "Probe byte must be 0..255 or 0x00..0xFF.");
            mapping = new BluRayConstantByteMapping((byte)raw);
            description = $"scrambled byte 0x{raw:X2}; no black/white interpretation";
        }
        // This is closure state for the throttle below. It starts at zero, so the first report
        // always goes through.
        TimeSpan nextProgressReport = TimeSpan.Zero;
        var reporter = new InlineProgress<BluRayStreamingProgress>(p =>
        {
            // A report is dropped if it arrives before the next due time, unless it is the final
            // one where completed equals total, which is always forwarded.
            if (p.Elapsed < nextProgressReport && p.CompletedBytes != p.TotalBytes) return;
            nextProgressReport = p.Elapsed + TimeSpan.FromMilliseconds(250);
            progress?.Report(new DiscJobProgress(Descriptor.Id, isPicture ? "iso" : "payload", $"BD {p.CompletedBytes}/{p.TotalBytes} bytes", p.Fraction, p.CompletedBytes, p.TotalBytes, p.Elapsed));
        });
        // The picture path writes through the ISO plan, which can include a filesystem. The probe
        // path writes raw payload sectors for the validated range.
        var summary = isPicture ? BluRayIsoGenerator.GenerateFile(output!, picturePlan!, mapping, reporter, token) : BluRayStreamingGenerator.GenerateFile(output!, options, mapping, reporter, token);
        // Metadata is saved only after the ISO has been written, and is stamped with the current
        // local time.
        if (isPicture) { BluRayIsoMetadata.FromPlan(picturePlan!, values["input"], output!, invertPicture, tone, DateTimeOffset.Now).Save(output!); token.ThrowIfCancellationRequested(); }
        // The drawing end is exclusive, hence the −1u. The probe range prints its last sector as
        // start + sectors − 1.
        return new DiscJobResult(Descriptor.Id, command.Name, 0, isPicture ? $"BD {(picturePlan!.HasFileSystem ? "UDF 2.01" : "full-area drawing, no filesystem")}: {summary.BytesWritten} bytes, {disc.TotalSectors} sectors; {picturePlan.FileCount} {(picturePlan!.FilesAtOuterRing ? "outer" : "inner")} files; drawing sectors {picturePlan.DrawingStartSector}..{picturePlan.DrawingEndSectorExclusive - 1u}; {description}." : $"BD probe: {summary.BytesWritten} raw payload bytes, sectors {start}..{start + sectors - 1u}; {description}. No filesystem.", Path.GetFullPath(output!));
    }

    private static Dictionary<string, string> Parse(IReadOnlyList<string> args, DiscCommandDescriptor command)
    {
        // Both the result and the allowed-name set ignore case, so "--R0" and "--r0" name the same
        // option.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var names = command.Options.Select(o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            var arg = args[i]; if (!arg.StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException($"Expected a named option, got '{arg}'.");
            // For "--r0=24", the name is the text between "--" and "=". Without "=", the name is
            // everything after "--" and the value comes from the next token.
            int separator = arg.IndexOf('='); var name = separator < 0 ? arg[2..] : arg[2..separator];
            if (command.Name == "bd-generate" && (name.Equals("sectors", StringComparison.OrdinalIgnoreCase) || name.Equals("start-sector", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("bd-generate now outputs a complete ISO. Use --total-sectors for disc capacity; raw ranges remain available in bd-probe.");
            if (!names.Contains(name)) throw new ArgumentException($"Unknown option --{name} for {command.Name}.");
            // A separate value token may not begin with "--", so such values need the "=" form.
            // Negative numbers like "-5" still work as separate tokens. The ++i consumes the value
            // token.
            string value = separator >= 0 ? arg[(separator + 1)..] : i + 1 < args.Count && !args[++i].StartsWith("--", StringComparison.Ordinal) ? args[i] : throw new ArgumentException($"Missing value for --{name}.");
            // Duplicates are found case-insensitively, so "--r0 1 --R0 2" throws.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"Empty value for --{name}."); if (!result.TryAdd(name, value)) throw new ArgumentException($"Duplicate option --{name}.");
        }
        return result;
    }
    /// <summary>
    /// A 0x prefix switches to hex parsing of the rest: "0x100000" gives 1048576. A bare "0x"
    /// leaves an empty string, which fails to parse.
    /// </summary>
    private static uint UInt(string value, string name) { bool hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase); if (!uint.TryParse(hex ? value[2..] : value, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) throw new ArgumentException($"--{name} must be an unsigned integer (decimal or 0x hex)."); return number; }
    /// <summary>
    /// Parsing uses the invariant culture, so "24.5" parses the same under any locale, and NaN or
    /// infinity are rejected.
    /// </summary>
    private static double Number(string value, string name) { if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) throw new ArgumentException($"--{name} must be a finite number."); return n; }
    /// <summary>
    /// bool.TryParse accepts only true or false, in any letter case. Values like "1" or "yes" are
    /// rejected.
    /// </summary>
    private static bool Boolean(string value, string name) { if (!bool.TryParse(value, out var result)) throw new ArgumentException($"--{name} must be true or false."); return result; }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the callback synchronously on the reporting thread, so
    /// the throttle closure runs inline and never through a synchronization context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
