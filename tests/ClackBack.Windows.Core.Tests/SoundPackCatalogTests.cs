namespace ClackBack.Windows.Core.Tests;

public class SoundPackCatalogTests : IDisposable
{
    private const string Groups = """{"regular":{"down":["a.wav"],"up":["b.mp3"]}}""";

    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Pack(string folder, string? manifest, params string[] files)
    {
        var directory = Path.Combine(root, folder);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, file))!);
            File.WriteAllBytes(Path.Combine(directory, file), []);
        }
        if (manifest is not null)
        {
            File.WriteAllText(Path.Combine(directory, "manifest.json"), manifest);
        }
        return directory;
    }

    private static string Manifest(string groups = Groups, string extra = "") =>
        $$"""{{{extra}}"id":"x","name":"X","groups":{{groups}}}""";

    [Fact]
    public void Scan_reads_manifest_packs_sorted_by_name()
    {
        Pack("one", """{"id":"b","name":"beta","groups":{"tabCaps":{"down":["d/a.WAV"]}}}""", "d/a.WAV");
        var alpha = Pack("two", """{"id":"a","name":"Alpha","groups":{"space":{"down":["a.wav"],"up":["b.mp3"]}}}""", "a.wav", "b.mp3");

        var result = SoundPackCatalog.Scan(root);

        Assert.Equal(["Alpha", "beta"], result.Packs.Select(pack => pack.Name));
        Assert.Equal(("a", alpha), (result.Packs[0].Id, result.Packs[0].Directory));
        Assert.Equal(["b.mp3"], result.Packs[0].Groups[SoundGroup.Space].Up);
        Assert.Equal(["d/a.WAV"], result.Packs[1].Groups[SoundGroup.TabCaps].Down);
        Assert.Empty(result.Issues);
    }

    [Fact]
    public void Scan_reads_known_kbsim_folders()
    {
        string[] names = ["GENERIC_R0", "GENERIC_R1", "GENERIC_R2", "GENERIC_R3", "GENERIC_R4", "SPACE", "ENTER", "BACKSPACE"];
        Pack("kbsim-topre", null, [.. names.Select(name => $"press/{name}.mp3"),
            .. new[] { "GENERIC", "SPACE", "ENTER", "BACKSPACE" }.Select(name => $"release/{name}.mp3")]);

        var pack = Assert.Single(SoundPackCatalog.Scan(root).Packs);

        Assert.Equal(("kbsim-topre", "Topre Dense"), (pack.Id, pack.Name));
        Assert.Equal(5, pack.Groups[SoundGroup.Regular].Down.Count);
        Assert.Equal(["press/BACKSPACE.mp3"], pack.Groups[SoundGroup.Delete].Down);
    }

    [Fact]
    public void Scan_reports_rejected_folders_and_goes_on()
    {
        var broken = Pack("broken", Manifest(), "b.mp3");
        Pack("good", Manifest(), "a.wav", "b.mp3");

        var result = SoundPackCatalog.Scan(root);

        Assert.Equal("x", Assert.Single(result.Packs).Id);
        Assert.Equal(new CatalogIssue(broken, "Missing manifest or audio sample"), Assert.Single(result.Issues));
        var missing = Path.Combine(root, "absent");
        var empty = SoundPackCatalog.Scan(missing);
        Assert.Empty(empty.Packs);
        Assert.Equal([new CatalogIssue(missing, "KeyboardPacks folder is missing")], empty.Issues);
    }

    [Fact]
    public void Load_returns_the_scanned_packs()
    {
        Pack("good", Manifest(), "a.wav", "b.mp3");

        Assert.Equal("X", Assert.Single(SoundPackCatalog.Load(root)).Name);
    }

    [Fact]
    public void Scan_rejects_each_broken_rule()
    {
        File.WriteAllBytes(Path.Combine(root, "a.wav"), []);
        var cases = new Dictionary<string, (string? Manifest, string? Message)>
        {
            ["format"] = (Manifest(extra: "\"metadata\":{\"formatVersion\":\"2\"},"),
                "Unsupported pack format. Update ClackBack before importing it."),
            ["group"] = (Manifest("""{"bogus":{"down":["a.wav"]}}"""), "Unknown sound assignment: bogus"),
            ["json"] = ("{", null),
            ["large"] = (Manifest() + new string(' ', 1_048_576), "Manifest exceeds 1 MiB"),
            ["outside"] = (Manifest("""{"regular":{"down":["../a.wav"]}}"""), "Missing manifest or audio sample"),
            ["missing"] = (Manifest("""{"regular":{"down":["c.wav"]}}"""), "Missing manifest or audio sample"),
            ["format-ogg"] = (Manifest("""{"regular":{"down":["a.ogg"]}}"""), "Missing manifest or audio sample"),
            ["no-down"] = (Manifest("""{"regular":{"up":["b.mp3"]}}"""), "Missing manifest or audio sample"),
            ["kbsim-unknown"] = (null, "Missing manifest or audio sample"),
            ["mouse"] = (Manifest(extra: "\"kind\":\"mouse\","), "Missing manifest or audio sample")
        };
        foreach (var (folder, (manifest, _)) in cases)
        {
            Pack(folder, manifest, "a.wav", "a.ogg", "b.mp3");
        }

        var result = SoundPackCatalog.Scan(root);

        Assert.Empty(result.Packs);
        var issues = result.Issues.ToDictionary(issue => Path.GetFileName(issue.Directory), issue => issue.Message);
        Assert.Equal(cases.Keys.Order(), issues.Keys.Order());
        foreach (var (folder, (_, message)) in cases)
        {
            Assert.Equal(message ?? issues[folder], issues[folder]);
        }
    }
}
