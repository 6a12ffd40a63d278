using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using DiscImageStudio.BluRay;
using DiscImageStudio.BluRay.Encoding;
using DiscImageStudio.Core;

namespace DiscImageStudio.Tests.BluRay;

/// <summary>Each module command through <see cref="BluRayDiscModule.ExecuteAsync"/>, on small geometries.</summary>
public sealed class BluRayDiscModuleTests : IDisposable
{
    /// <summary>
    /// Image sector n is scrambled as physical sector 0x100000 + n, and every descramble and mask
    /// below adds the logical sector to this.
    /// </summary>
    private const uint FirstPhysicalSector = 0x100000;
    private readonly string _dir = Directory.CreateTempSubdirectory("bd-module-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathIn(string name) => Path.Combine(_dir, name);

    private static Task<DiscJobResult> Run(BluRayDiscModule module, string command, params string[] args)
        => module.ExecuteAsync(new DiscJobRequest(BluRayDiscModule.ModuleId, command, args));

    /// <summary>The drive's scrambling of one sector: the same XOR undoes it.</summary>
    private static byte[] Descramble(ReadOnlySpan<byte> sector, uint physicalSector)
    {
        // Transform works in place, so the sector is copied and the image bytes under test stay
        // unchanged.
        byte[] copy = sector.ToArray();
        BluRayScrambler.Transform(copy, physicalSector);
        return copy;
    }

    [Fact]
    public async Task BdInfoReportsTheRequestedGeometryAsJson()
    {
        // "--r1=40" checks the key=value form next to the separate-argument form.
        var result = await Run(new BluRayDiscModule(), "bd-info",
            "--total-sectors", "640", "--r0", "30", "--r1=40", "--output", PathIn("info.json"));

        Assert.Equal(0, result.ExitCode);
        using var json = JsonDocument.Parse(result.Summary!);
        var disc = json.RootElement.GetProperty("disc");
        Assert.Equal(640u, disc.GetProperty("TotalSectors").GetUInt32());
        Assert.Equal(30.0, disc.GetProperty("InnerRadiusMm").GetDouble());
        Assert.Equal(40.0, disc.GetProperty("OuterRadiusMm").GetDouble());
        using var file = JsonDocument.Parse(File.ReadAllText(PathIn("info.json")));
        Assert.Equal(640u, file.RootElement.GetProperty("disc").GetProperty("TotalSectors").GetUInt32());
    }

    [Fact]
    public async Task BdProbeWritesSectorsThatDescrambleToTheProbeByte()
    {
        // Only the requested 64 sectors are written, 64 × 2048 = 131,072 bytes. Output sector i
        // was scrambled as physical sector 0x100000 + 64 + i.
        var result = await Run(new BluRayDiscModule(), "bd-probe",
            "--total-sectors", "640", "--start-sector", "64", "--sectors", "64", "--byte", "0x5A",
            "--output", PathIn("probe.bin"));

        Assert.Equal(0, result.ExitCode);
        byte[] probe = File.ReadAllBytes(PathIn("probe.bin"));
        Assert.Equal(64 * 2048, probe.Length);
        for (uint sector = 0; sector < 64; sector++)
            Assert.All(Descramble(probe.AsSpan((int)sector * 2048, 2048), FirstPhysicalSector + 64 + sector),
                value => Assert.Equal(0x5A, value));
    }

    [Fact]
    public async Task BdEncodeWritesValidCodewordsWithUserBytesAtTheirPayloadPositions()
    {
        // Logical sector 0x123460 − 0x100000 = 0x23460 = 1120 × 32 + 0, so the cluster starts on a
        // 32-sector boundary.
        const uint psn = 0x123460;
        // 65,536 bytes is one cluster, 32 sectors × 2048. The rejection case feeds 65,535.
        byte[] input = new byte[65_536];
        new Random(3).NextBytes(input);
        File.WriteAllBytes(PathIn("cluster.bin"), input);

        var result = await Run(new BluRayDiscModule(), "bd-encode",
            "--input", PathIn("cluster.bin"), "--output", PathIn("cluster.ecc"), "--psn", "0x123460");

        Assert.Equal(0, result.ExitCode);
        byte[] ecc = File.ReadAllBytes(PathIn("cluster.ecc"));
        // The block holds 496 rows × 155 bytes = 76,880. That is 304 LDC codewords × 248 = 75,392
        // plus 24 BIS codewords × 62 = 1,488.
        Assert.Equal(76_880, ecc.Length);

        // LDC: codeword k, symbol i in row 2i + k % 2, LDC column (k / 2 − 3i) mod 152; a BIS byte
        // follows every 38 LDC bytes of a 155-byte row.
        byte[] ldc = new byte[248];
        for (int k = 0; k < 304; k++)
        {
            for (int i = 0; i < 248; i++)
            {
                // 3 * i % 152 binds as (3i) mod 152, and adding 152 keeps it non-negative. For k =
                // 0, i = 51: (0 + 152 − 1) % 152 = 151.
                int column = (k / 2 + 152 - 3 * i % 152) % 152;
                // column / 38 skips the BIS bytes before the column, so LDC column 38 lands on row
                // byte 39.
                ldc[i] = ecc[(2 * i + k % 2) * 155 + column + column / 38];
            }
            // Each LDC codeword carries 248 symbols, 32 of them parity.
            Assert.True(IsCodeword(ldc, 32), $"LDC codeword {k}");
        }

        // BIS byte p (row p / 3, lane p % 3): within each 93-byte address unit, bytes 0..44 are
        // information n (symbol n / 24 of codeword n % 24), bytes 45..92 parity m (symbol 30 + m / 24).
        byte[][] bis = [.. Enumerable.Range(0, 24).Select(_ => new byte[62])];
        for (int p = 0; p < 1488; p++)
        {
            int unitByte = p % 93;
            // Info bytes count 45 per unit and parity bytes 48 per unit. 16 units give 720 = 24 ×
            // 30 info symbols and 768 = 24 × 32 parity symbols. For p = 100: unit 1, byte 7,
            // serial 52, codeword 4, symbol 2.
            int serial = unitByte < 45 ? p / 93 * 45 + unitByte : p / 93 * 48 + unitByte - 45;
            // The three BIS bytes of a row sit at columns 38, 77 and 116.
            bis[serial % 24][(unitByte < 45 ? 0 : 30) + serial / 24] = ecc[p / 3 * 155 + p % 3 * 39 + 38];
        }
        Assert.All(bis, codeword => Assert.True(IsCodeword(codeword, 32)));
        // Each address unit opens its 31 frames: AUN (PSN + 2u), flag byte, RS(9,5) parity.
        for (int unit = 0; unit < 16; unit++)
        {
            byte[] address = [.. Enumerable.Range(unit * 93, 9).Select(p => ecc[p / 3 * 155 + p % 3 * 39 + 38])];
            // The AUN advances by 2 per unit because 16 units cover the 32 sectors. Unit 3 holds
            // psn + 6.
            Assert.Equal(psn + 2 * (uint)unit, BinaryPrimitives.ReadUInt32BigEndian(address));
            Assert.True(IsCodeword(address, 4), $"address unit {unit}");
        }

        // The payload map says where each user byte is recorded, scrambled by its sector.
        var map = new BluRayImagePayloadMapping(new BluRayDiscParameters(), (_, _) => 0, new BluRayRunLengthMapping());
        // The map takes logical sectors. It ignores raster values for positions here, so a
        // constant-zero raster is enough.
        uint firstSector = psn - FirstPhysicalSector;
        for (int sector = 0; sector < 32; sector++)
        {
            byte[] mask = BluRayScrambler.CreateMask(psn + (uint)sector, 2048);
            for (int offset = 0; offset < 2048; offset++)
            {
                var position = map.GetPosition(firstSector + (uint)sector, offset);
                // RecordingFrame indexes a 155-byte row of the block.
                Assert.Equal(input[sector * 2048 + offset] ^ mask[offset], ecc[position.RecordingFrame * 155 + position.EccColumn]);
            }
        }
    }

    [Fact]
    public async Task BdGenerateWithoutFilesDrawsTheRasterAndWritesTheSidecar()
    {
        // Left half black, right half white, so both run patterns appear on every turn.
        byte[] pixels = new byte[64 * 64];
        for (int index = 0; index < pixels.Length; index++)
            pixels[index] = index % 64 < 32 ? (byte)0 : (byte)255;
        var raster = new BluRayGray8Raster(64, 64, pixels);
        string iso = PathIn("picture.iso");

        // The loader ignores its path, so picture.png never has to exist.
        var result = await Run(new BluRayDiscModule((_, _) => raster), "bd-generate",
            "--total-sectors", "640", "--input", PathIn("picture.png"), "--output", iso);

        Assert.Equal(0, result.ExitCode);
        byte[] image = File.ReadAllBytes(iso);
        Assert.Equal(640 * 2048, image.Length);
        var metadata = BluRayIsoMetadata.TryLoad(iso);
        Assert.NotNull(metadata);
        Assert.Equal(640u, metadata.TotalSectors);
        Assert.Null(metadata.DataDirectory);
        Assert.Equal(TimeSpan.Zero, metadata.GeneratedUtc.Offset);

        var disc = new BluRayDiscParameters(640);
        var run = new BluRayRunLengthMapping();
        var map = new BluRayImagePayloadMapping(disc, raster, run);
        var seen = new HashSet<byte>();
        // Steps of 7 sectors and 61 bytes sample the image rather than checking all 1,310,720
        // bytes.
        for (uint sector = 0; sector < 640; sector += 7)
        {
            byte[] payload = Descramble(image.AsSpan((int)sector * 2048, 2048), FirstPhysicalSector + sector);
            for (int offset = 0; offset < 2048; offset += 61)
            {
                var position = map.GetPosition(sector, offset);
                byte expected = run.Map(raster.SampleDiscPoint(position.TrackPoint.Xmm, position.TrackPoint.Ymm, disc.OuterRadiusMm), position);
                Assert.Equal(expected, payload[offset]);
                seen.Add(expected);
            }
        }
        // Order() sorts by byte value, so only these two bytes occur and SixTByte sorts below
        // ThreeTByte.
        Assert.Equal(new[] { BluRayRunLengthMapping.SixTByte, BluRayRunLengthMapping.ThreeTByte }, seen.Order());
    }

    [Fact]
    public async Task BdGenerateWithoutAnImageLoaderExitsWithCodeTwoAndWritesNothing()
    {
        // Without a loader the exit code is 2, and neither the image nor a sidecar is left in the
        // directory.
        var result = await Run(new BluRayDiscModule(), "bd-generate",
            "--total-sectors", "640", "--input", PathIn("picture.png"), "--output", PathIn("none.iso"));

        Assert.Equal(2, result.ExitCode);
        Assert.Null(result.OutputPath);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }

    [Theory]
    [InlineData("bd-info", "--total-sectors 640 --bogus 1")]
    [InlineData("bd-info", "--total-sectors 64O")]
    [InlineData("bd-info", "--total-sectors 640 --r0 NaN")]
    [InlineData("bd-generate", "--total-sectors 640 --input {0}/a.png --output {0}/a.iso --file-position middle")]
    [InlineData("bd-encode", "--input {0}/short.bin --output {0}/short.ecc")]
    public async Task BadOptionsAreRejected(string command, string arguments)
    {
        // 65,535 is one byte short of a cluster. It is written for every case so the final check
        // can require that nothing else appears.
        File.WriteAllBytes(PathIn("short.bin"), new byte[65_535]);
        var module = new BluRayDiscModule((_, _) => new BluRayGray8Raster(1, 1, [0]));

        await Assert.ThrowsAsync<ArgumentException>(() =>
            Run(module, command, string.Format(arguments, _dir).Split(' ')));
        Assert.Equal(new[] { "short.bin" }, Directory.EnumerateFiles(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void TryLoadReturnsNullForASidecarWithAnOutOfRangeTone()
    {
        string iso = PathIn("tone.iso");
        // The sidecar first loads as written, so the later null comes only from the tone change.
        new BluRayIsoMetadata(PathIn("a.png"), iso, 640 * 2048, 640, 24, 58, false, ToneProfile.LegacyBinary,
            0, 640, 24, 58, "BD_IMAGE", null, null, DateTimeOffset.UtcNow).Save(iso);
        Assert.NotNull(BluRayIsoMetadata.TryLoad(iso));

        var json = JsonNode.Parse(File.ReadAllText(BluRayIsoMetadata.PathFor(iso)))!;
        // 99 is outside the accepted brightness range, and TryLoad returns null instead of
        // throwing.
        json["tone"]!["brightness"] = 99;
        File.WriteAllText(BluRayIsoMetadata.PathFor(iso), json.ToJsonString());

        Assert.Null(BluRayIsoMetadata.TryLoad(iso));
    }

    /// <summary>
    /// True when every syndrome is zero: the codeword (symbol 0 highest) evaluated at α^0..α^(parity−1)
    /// over GF(256) with field polynomial 0x11D.
    /// </summary>
    private static bool IsCodeword(ReadOnlySpan<byte> codeword, int parity)
    {
        // alpha runs through α^0 … α^(parity−1).
        for (int root = 0, alpha = 1; root < parity; root++, alpha = Multiply(alpha, 2))
        {
            int syndrome = 0;
            foreach (byte symbol in codeword)
                syndrome = Multiply(syndrome, alpha) ^ symbol;
            if (syndrome != 0)
                return false;
        }
        return true;
    }

    private static int Multiply(int left, int right)
    {
        int product = 0;
        // Doubling reduces by 0x11D when bit 7 was set, which also clears bit 8: Multiply(0x80, 2)
        // = 0x100 ^ 0x11D = 0x1D.
        for (; right != 0; right >>= 1, left = (left << 1) ^ ((left & 0x80) != 0 ? 0x11D : 0))
            if ((right & 1) != 0)
                product ^= left;
        return product;
    }
}
