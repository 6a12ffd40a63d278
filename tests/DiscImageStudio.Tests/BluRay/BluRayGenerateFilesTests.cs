using DiscImageStudio.BluRay;
using DiscImageStudio.Core;
using DiscUtils.Udf;

namespace DiscImageStudio.Tests.BluRay;

/// <summary>bd-generate with a files directory: the UDF file system around the drawing.</summary>
public sealed class BluRayGenerateFilesTests : IDisposable
{
    private const int TotalSectors = 1024;
    private readonly string _root = Directory.CreateTempSubdirectory("bd-files-").FullName;
    /// <summary>
    /// The stub loader ignores its arguments and always returns a 2×2 checkerboard.
    /// </summary>
    private readonly BluRayDiscModule _module = new((_, _) => new BluRayGray8Raster(2, 2, [0, 255, 255, 0]));

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("inner")]
    [InlineData("outer")]
    public async Task FilesReadBackFromTheUdfImageOnTheirSideOfTheDrawing(string position)
    {
        // The set covers a sub-sector file, a multi-sector file, an empty file and a nested
        // directory.
        var files = new Dictionary<string, byte[]>
        {
            ["a.txt"] = Bytes(100, 1),
            ["big.bin"] = Bytes(10_000, 2), // five sectors
            ["empty.dat"] = [],
            [Path.Combine("sub", "inner.bin")] = Bytes(3000, 3),
        };
        var data = Path.Combine(_root, "data");
        Directory.CreateDirectory(Path.Combine(data, "sub"));
        foreach (var (name, content) in files) File.WriteAllBytes(Path.Combine(data, name), content);
        var iso = Path.Combine(_root, "disc.iso");

        var result = await Generate(data, position, iso);

        Assert.Equal(0, result.ExitCode);
        var image = File.ReadAllBytes(iso);
        Assert.Equal(TotalSectors * 2048L, image.Length);
        using (var reader = new UdfReader(new MemoryStream(image)))
        {
            // UdfReader returns backslash paths with a leading separator, hence the trimming.
            Assert.Equal(["sub"], reader.GetDirectories("").Select(d => d.Trim('\\')));
            var names = reader.GetFiles("", "*.*", SearchOption.AllDirectories).Select(f => f.Trim('\\')).Order();
            // Host separators become '\\' to match the names UdfReader reports.
            Assert.Equal(files.Keys.Select(k => k.Replace(Path.DirectorySeparatorChar, '\\')).Order(), names);
            foreach (var (name, content) in files)
            {
                using var stream = reader.OpenFile(name.Replace(Path.DirectorySeparatorChar, '\\'), FileMode.Open);
                var read = new MemoryStream();
                stream.CopyTo(read);
                Assert.Equal(content, read.ToArray());
            }
        }
        var metadata = BluRayIsoMetadata.TryLoad(iso);
        Assert.NotNull(metadata);
        Assert.Equal(position == "outer", metadata.FilesAtOuterRing);
        // Inner: every file's data ends before the drawing; outer: it starts after the drawing.
        foreach (var content in files.Values.Where(c => c.Length > 0))
        {
            // Random contents make a match elsewhere unlikely. Empty files are skipped because
            // IndexOf of an empty span returns 0.
            var offset = image.AsSpan().IndexOf(content);
            // A not-found offset of −1 fails the outer test by itself. The inner test needs the
            // explicit offset >= 0.
            Assert.True(position == "inner"
                ? offset >= 0 && offset + content.Length <= metadata.DrawingStartSector * 2048L
                : offset >= metadata.DrawingEndSectorExclusive * 2048L, $"{position} file at byte {offset}");
        }
    }

    [Fact]
    public async Task FilesThatDoNotFitAreRefusedWithoutOutput()
    {
        var data = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
        // One file as large as the whole disc cannot fit beside the file system and the drawing.
        File.WriteAllBytes(Path.Combine(data, "huge.bin"), new byte[TotalSectors * 2048]);
        var output = Directory.CreateDirectory(Path.Combine(_root, "out")).FullName;

        await Assert.ThrowsAsync<ArgumentException>(() => Generate(data, "inner", Path.Combine(output, "disc.iso")));

        // Refusal leaves the output directory empty, with no partial image or sidecar.
        Assert.Empty(Directory.GetFileSystemEntries(output));
    }

    private Task<DiscJobResult> Generate(string data, string position, string iso)
    {
        var input = Path.Combine(_root, "picture.png");
        // The stub loader never reads this file. One byte is written so the path exists.
        File.WriteAllBytes(input, [0]);
        return _module.ExecuteAsync(new DiscJobRequest(BluRayDiscModule.ModuleId, "bd-generate",
            ["--input", input, "--output", iso, "--total-sectors", $"{TotalSectors}",
                "--data-dir", data, "--file-position", position]));
    }

    private static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }
}
