namespace BelneVo.MemoQ;

/// <summary>What the command line asked for.</summary>
public abstract record Command;

/// <summary>A call from memoQ: one input path and one output path.</summary>
public sealed record MemoQCommand(string? InputPath, string? OutputPath) : Command;

/// <summary>Convert one or more scans.</summary>
public sealed record ConvertCommand(IReadOnlyList<string> Files) : Command;

/// <summary>May BelneVo be used on this machine at all?</summary>
public sealed record CheckCommand : Command;

/// <summary>Show how the connector is used.</summary>
public sealed record HelpCommand : Command;

/// <summary>Print the connector's version.</summary>
public sealed record VersionCommand : Command;
