using System.Text.Json.Nodes;
using DiscImageStudio.Core;

namespace DiscImageStudio.Tests.Core;

/// <summary>
/// Save/Load round-trips and the validation rules Load enforces.
/// </summary>
public sealed class ProjectJsonStoreTests : IDisposable
{
    // A DVD project with no field at its default; 2,295,088 sectors is a multiple of 16, not of 32.
    private static readonly ProjectDocument Valid = new(
        ProjectJsonStore.CurrentSchemaVersion,
        "光盘 A",
        ProjectDocument.DvdFamily,
        new ProjectGeometry(24.0, 58.0, 2_295_088, 0.02, -0.01, 0.005),
        [new ProjectLayer("l1", "Logo", "logo.png", true, 1.5, -2.0, 30.0, 0.8)],
        new ProjectOutputs("out.iso", true, "data", "VOLUME", true, true),
        "session.json",
        Convert.ToBase64String(new byte[] { 1, 2, 3 }),
        new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(8)),
        new DateTimeOffset(2024, 6, 7, 8, 9, 10, TimeSpan.Zero),
        new ToneProfile(0.5, 4, 10.0, true));

    private readonly string _directory = Directory.CreateTempSubdirectory("discproj-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SavedProjectLoadsWithTheSameValues()
    {
        string path = Path.Combine(_directory, "a" + ProjectJsonStore.FileExtension);
        ProjectJsonStore.Save(path, Valid);
        // strict also compares the DateTimeOffset offsets and the non-ASCII name.
        Assert.Equivalent(Valid, ProjectJsonStore.Load(path), strict: true);
    }

    /// <summary>
    /// Each patch breaks one rule. The BD case with 2,295,088 sectors fails because 2,295,088 / 32
    /// = 71,721.5. 12,219,424 is whole clusters but above one layer. Schema 1 with "bd" fails even
    /// though schema 1 alone loads.
    /// </summary>
    [Theory]
    [InlineData("""{"unknownField": 1}""")]
    [InlineData("""{"discFamily": "hddvd"}""")]
    [InlineData("""{"schemaVersion": 1, "discFamily": "bd"}""")]
    [InlineData("""{"geometry": {"outerRadiusMm": 24}}""")]
    [InlineData("""{"geometry": {"sectors": 2295080}}""")]                       // DVD: not whole ECC blocks
    [InlineData("""{"discFamily": "bd"}""")]                                     // BD: not whole clusters
    [InlineData("""{"discFamily": "bd", "geometry": {"sectors": 12219424}}""")] // BD: above one layer
    [InlineData("""{"geometry": {"pitchLinear": -1}}""")]                        // pitch reaches zero
    [InlineData("""{"tone": {"ditherStrength": 2, "levels": 2}}""")]
    [InlineData("""{"layers": [{"id": "a", "name": "A", "imagePath": "a.png", "scale": 1}, {"id": "a", "name": "B", "imagePath": "b.png", "scale": 1}]}""")]
    [InlineData("""{"layers": [{"id": "a", "name": "A", "imagePath": "a.png", "scale": 0}]}""")]
    public void LoadRejectsDocumentsThatBreakTheRules(string patch)
    {
        string path = SavePatched(patch);
        // Rule violations surface as InvalidDataException, not ArgumentException.
        Assert.Throws<InvalidDataException>(() => ProjectJsonStore.Load(path));
    }

    [Fact]
    public void LegacySchemaLoadsAsTheCurrentOne()
    {
        // A schema-1 document migrates to the current version on load.
        Assert.Equal(ProjectJsonStore.CurrentSchemaVersion, ProjectJsonStore.Load(SavePatched("""{"schemaVersion": 1}""")).SchemaVersion);
    }

    /// <summary>Saves the valid project, then merges the patch into its JSON.</summary>
    private string SavePatched(string patch)
    {
        string path = Path.Combine(_directory, "p" + ProjectJsonStore.FileExtension);
        ProjectJsonStore.Save(path, Valid);
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Merge(json, JsonNode.Parse(patch)!.AsObject());
        File.WriteAllText(path, json.ToJsonString());
        return path;
    }

    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            // Objects merge key by key. Arrays and scalars replace the old value whole, so a
            // "layers" patch replaces every layer.
            if (value is JsonObject inner && target[key] is JsonObject existing)
                Merge(existing, inner);
            else
                target[key] = value?.DeepClone();
        }
    }
}
