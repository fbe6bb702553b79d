/*
 * Turns each subfolder of a root folder into a keyboard sound pack, either from its manifest.json
 * or, when there is none, from a fixed sample layout for folders named kbsim- plus a known suffix.
 * A candidate pack is kept only if IsValid accepts it. Otherwise the folder becomes a
 * CatalogIssue, as it does when reading throws one of the listed exception types, so one bad
 * folder does not stop the scan. Load runs the same scan and drops the issues.
 */
namespace ClackBack.Windows.Core;

public sealed record CatalogScanResult(IReadOnlyList<SoundPack> Packs, IReadOnlyList<CatalogIssue> Issues);

public sealed record CatalogIssue(string Directory, string Message);

public static class SoundPackCatalog
{
    public static IReadOnlyList<SoundPack> Load(string root) => Scan(root).Packs;

    public static CatalogScanResult Scan(string root)
    {
        // A missing root yields no packs and a single issue instead of an exception.
        if (!Directory.Exists(root))
        {
            return new([], [new(root, "KeyboardPacks folder is missing")]);
        }
        var packs = new List<SoundPack>();
        var issues = new List<CatalogIssue>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            try
            {
                var manifest = Path.Combine(directory, "manifest.json");
                // A manifest takes precedence over the kbsim layout, and a null from either
                // builder is reported as an issue.
                var pack = File.Exists(manifest) ? ParseManifest(directory, manifest) : MakeKbSimPack(directory);
                if (pack is not null && IsValid(pack))
                {
                    packs.Add(pack);
                }
                else
                {
                    issues.Add(new(directory, "Missing manifest or audio sample"));
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException or
                KeyNotFoundException or InvalidOperationException)
            {
                issues.Add(new(directory, exception.Message));
            }
        }
        // Packs are ordered by display name ignoring case, while issues keep folder enumeration
        // order.
        return new(packs.OrderBy(pack => pack.Name, StringComparer.OrdinalIgnoreCase).ToArray(), issues);
    }

    /// <summary>
    /// Returns null for non-keyboard kinds and throws for oversized files, other format versions
    /// and unknown groups. GetProperty throws KeyNotFoundException when groups, id or name is
    /// absent.
    /// </summary>
    private static SoundPack? ParseManifest(string directory, string manifest)
    {
        using var input = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > 1_048_576)
        {
            throw new InvalidDataException("Manifest exceeds 1 MiB");
        }
        // The buffer is one byte larger than the limit, so a file that grew after the Length check
        // is still caught. A 1,048,576-byte read passes, and a 1,048,577-byte read is rejected.
        var buffer = new byte[1_048_577];
        var count = input.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (count > 1_048_576)
        {
            throw new InvalidDataException("Manifest exceeds 1 MiB");
        }
        using var document = System.Text.Json.JsonDocument.Parse(buffer.AsMemory(0, count));
        var root = document.RootElement;
        // Missing metadata or formatVersion is accepted, and only an explicit value other than "1"
        // is rejected.
        if (root.TryGetProperty("metadata", out var metadata) &&
            metadata.TryGetProperty("formatVersion", out var formatVersion) &&
            formatVersion.GetString() != "1")
        {
            throw new InvalidDataException("Unsupported pack format. Update ClackBack before importing it.");
        }
        // A manifest without kind is treated as a keyboard pack.
        if (root.TryGetProperty("kind", out var kind) && kind.GetString() != "keyboard")
        {
            return null; // Importing a mouse pack must never affect the keyboard engine.
        }
        var groups = new Dictionary<SoundGroup, SampleSet>();
        // Group keys must match camelCased enum names exactly, for example "tabCaps" or
        // "mouseLeft", so "TabCaps" is unknown.
        var names = Enum.GetValues<SoundGroup>().ToDictionary(
            value => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(value.ToString()),
            value => value, StringComparer.Ordinal);
        foreach (var assignment in root.GetProperty("groups").EnumerateObject())
        {
            if (!names.TryGetValue(assignment.Name, out var group))
            {
                throw new InvalidDataException("Unknown sound assignment: " + assignment.Name);
            }
            var down = ReadNames(assignment.Value, "down");
            var up = ReadNames(assignment.Value, "up");
            // If a group name repeats, the later entry overwrites the earlier one.
            groups[group] = new SampleSet(down, up);
        }
        return new(root.GetProperty("id").GetString()!, root.GetProperty("name").GetString()!, directory, groups);
    }

    /// <summary>
    /// An absent property gives an empty list, while a non-array or non-string entry throws
    /// InvalidOperationException.
    /// </summary>
    private static string[] ReadNames(System.Text.Json.JsonElement value, string property) =>
        value.TryGetProperty(property, out var files) ? files.EnumerateArray().Select(file => file.GetString()!).ToArray() : [];

    private static readonly IReadOnlyDictionary<string, string> KbSimNames = new Dictionary<string, string>
    {
        ["alpaca"] = "Alpaca Quiet", ["blackink"] = "Ink Black Deep", ["bluealps"] = "Blue Alps Clang",
        ["boxnavy"] = "Box Navy Crisp", ["buckling"] = "IBM Buckling Spring", ["cream"] = "Cream Full",
        ["holypanda"] = "Holy Panda Thock", ["mxblack"] = "MX Black Muted", ["mxbrown"] = "MX Brown Gentle",
        ["redink"] = "Ink Red Rounded", ["topre"] = "Topre Dense", ["turquoise"] = "Turquoise Smooth"
    };

    private static SoundPack? MakeKbSimPack(string directory)
    {
        var name = Path.GetFileName(directory);
        // "kbsim-topre" strips to "topre" and gets the name "Topre Dense", and both lookups are
        // case-sensitive.
        if (!name.StartsWith("kbsim-", StringComparison.Ordinal) ||
            !KbSimNames.TryGetValue(name[6..], out var displayName))
        {
            return null;
        }
        // Yields the five press variants GENERIC_R0.mp3 through GENERIC_R4.mp3.
        var regularDown = Enumerable.Range(0, 5).Select(number => $"press/GENERIC_R{number}.mp3").ToArray();
        var regularUp = new[] { "release/GENERIC.mp3" };
        // The folder name becomes the id, and Modifier and TabCaps reuse the regular samples.
        return new(name, displayName, directory, new Dictionary<SoundGroup, SampleSet>
        {
            [SoundGroup.Regular] = new(regularDown, regularUp),
            [SoundGroup.Space] = new(["press/SPACE.mp3"], ["release/SPACE.mp3"]),
            [SoundGroup.Enter] = new(["press/ENTER.mp3"], ["release/ENTER.mp3"]),
            [SoundGroup.Delete] = new(["press/BACKSPACE.mp3"], ["release/BACKSPACE.mp3"]),
            [SoundGroup.Modifier] = new(regularDown, regularUp),
            [SoundGroup.TabCaps] = new(regularDown, regularUp)
        });
    }

    /// <summary>
    /// A pack needs an id, a name, at least one press sample and only existing .wav or .mp3 files
    /// inside its folder.
    /// </summary>
    private static bool IsValid(SoundPack pack)
    {
        if (string.IsNullOrWhiteSpace(pack.Id) || string.IsNullOrWhiteSpace(pack.Name))
        {
            return false;
        }
        if (!pack.Groups.Values.Any(set => set.Down.Count > 0))
        {
            return false;
        }
        // The trailing separator stops a sibling folder such as "pack2" from matching the root
        // "pack".
        var root = Path.GetFullPath(pack.Directory) + Path.DirectorySeparatorChar;
        foreach (var file in pack.Groups.Values.SelectMany(set => set.Down.Concat(set.Up)))
        {
            // A manifest cannot reference assets outside its folder or an unsupported platform format.
            var path = Path.GetFullPath(Path.Combine(pack.Directory, file));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) ||
                Path.GetExtension(path).ToLowerInvariant() is not ".wav" and not ".mp3")
            {
                return false;
            }
        }
        return true;
    }
}
