namespace BelneVo.MemoQ;

/// <summary>Reads the command line into a <see cref="Command"/>.</summary>
public static class CommandLine
{
    const string SeeHelp = " Run belnevo-memoq --help to see how it is used.";

    /// <summary>
    /// The command line as the process got it, less the program's own name (quoted when it holds
    /// spaces), so memoQ's unquoted paths can be split again by <see cref="Parse"/>.
    /// </summary>
    public static string RawArguments(string[] args)
    {
        var line = Environment.CommandLine.TrimStart();
        if (line == "") return string.Join(' ', args);
        var nameEnd = line.StartsWith('"') ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
        return nameEnd <= 0 ? "" : line[nameEnd..].Trim();
    }

    public static Command Parse(IReadOnlyList<string> args, string rawArguments,
        Func<string, bool> fileExists, Func<string, bool> directoryExists)
    {
        if (args.Count == 0)
            throw new ConnectorException(ExitCode.Setup, "No input and output file given." + SeeHelp);
        switch (args[0])
        {
            case "--help": return new HelpCommand();
            case "--version": return new VersionCommand();
            case "--check": return new CheckCommand();
            case "--convert" when args.Count > 1: return new ConvertCommand(args.Skip(1).ToList());
            case "--convert": throw new ConnectorException(ExitCode.Setup, "--convert needs at least one file." + SeeHelp);
            case var option when option.StartsWith("--"):
                throw new ConnectorException(ExitCode.Setup, $"Unknown option {option}." + SeeHelp);
        }

        // memoQ puts {InputFilePath} {OutputFilePath} into the line unquoted, so a path with spaces
        // arrives split: take the first space where an existing file stands left of it and the
        // right part's folder exists.
        for (var space = rawArguments.IndexOf(' '); space > 0; space = rawArguments.IndexOf(' ', space + 1))
        {
            var input = rawArguments[..space].Trim().Trim('"');
            var output = rawArguments[(space + 1)..].Trim().Trim('"');
            var outputFolder = Path.GetDirectoryName(output);
            if (input != "" && output != "" && fileExists(input)
                && directoryExists(string.IsNullOrEmpty(outputFolder) ? Directory.GetCurrentDirectory() : outputFolder))
                return new MemoQCommand(input, output);
        }
        throw new ConnectorException(ExitCode.Setup,
            $"Expected an existing input file and an output file in a folder that exists, got: {rawArguments}" + SeeHelp);
    }
}
