namespace ClackBack.Windows.Core;

public sealed record SoundPack(string Id, string Name, string Directory, IReadOnlyDictionary<SoundGroup, SampleSet> Groups);

public sealed record SampleSet(IReadOnlyList<string> Down, IReadOnlyList<string> Up);
