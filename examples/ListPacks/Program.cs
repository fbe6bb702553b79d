using ClackBack.Windows.Core;

var result = SoundPackCatalog.Scan(args[0]);
foreach (var pack in result.Packs)
{
    Console.WriteLine($"{pack.Name} ({pack.Id})");
    foreach (var (group, set) in pack.Groups)
    {
        Console.WriteLine($"  {group}: {set.Down.Count} down, {set.Up.Count} up");
    }
}
foreach (var issue in result.Issues)
{
    Console.WriteLine($"{issue.Directory}: {issue.Message}");
}
