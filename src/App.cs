/*
 * Command-line entry point for a memoQ connector. Run parses the arguments and answers help and
 * version at once. Otherwise it opens a log, loads settings, hides the API key in the log and
 * dispatches to one of three commands: recognize one file, convert several scans to Word copies,
 * or check the key. Each result line goes to both the log and stdout. ConnectorException exits
 * with its own code and any other exception exits with 1, with the message on stderr and stdout.
 * ApiFailure carries a service error's status, code, message, retry delay and optional JSON
 * parameters.
 */
using System.Collections;
using System.Text;
using System.Text.Json;

namespace BelneVo.MemoQ;

public static class App
{
    private const string Usage =
        "Usage:\n" +
        "  belnevo-memoq <input file> <output file>   memoQ \"script before import\": {InputFilePath} {OutputFilePath}\n" +
        "  belnevo-memoq --convert <file> [<file> ...]  write an editable Word copy next to each scan\n" +
        "  belnevo-memoq --check                       check the API key and the connection\n" +
        "  belnevo-memoq --version | --help";

    private static readonly TimeSpan ConvertTimeout = TimeSpan.FromHours(1);

    public static async Task<int> Main(string[] args)
    {
        // Passing false gives UTF-8 output without a byte order mark.
        Console.OutputEncoding = new UTF8Encoding(false);
        return await Run(args, CommandLine.RawArguments(args), AppContext.BaseDirectory,
            Environment.GetEnvironmentVariables(), Console.Out, Console.Error);
    }

    /// <summary>
    /// Everything the process would supply comes in as a parameter, so a caller other than Main can
    /// pass its own folder, environment, writers, HTTP handler or settings change.
    /// </summary>
    public static async Task<int> Run(IReadOnlyList<string> args, string rawArguments, string folder,
        IDictionary environment, TextWriter stdout, TextWriter stderr,
        HttpMessageHandler? handler = null, Func<Settings, Settings>? adjust = null)
    {
        // Log stays null until it is opened, so the catch blocks use log?. An error raised during
        // parsing reports no log path.
        Log? log = null;
        try
        {
            var command = CommandLine.Parse(args, rawArguments, File.Exists, Directory.Exists);
            // Help and version return before the log and settings are touched, so they work
            // without any configuration.
            if (command is HelpCommand)
            {
                await stdout.WriteLineAsync(Usage);
                return 0;
            }
            if (command is VersionCommand)
            {
                await stdout.WriteLineAsync("belnevo-memoq " + BelneVoApi.Version);
                return 0;
            }

            log = Log.Open(folder);
            var settings = Settings.Load(folder, environment);
            settings = adjust is null ? settings : adjust(settings);
            // The key is registered for hiding before the first Info line, which mentions the
            // settings.
            log.HideSecret(settings.ApiKey, settings.KeyHint);
            log.Info($"version {BelneVoApi.Version}, {command}, API {settings.ApiUrl}, key {settings.KeyHint} " +
                $"from the {settings.KeySource}, time limit {settings.Timeout.TotalSeconds:0} s");

            // Single-result commands are wrapped in one-element collection expressions, so every
            // branch yields a list.
            List<string> lines = command switch
            {
                MemoQCommand memoQ => [await Recognize(settings, log, folder, handler, settings.Timeout, memoQ.InputPath, memoQ.OutputPath)],
                ConvertCommand convert => await Convert(settings, log, folder, handler, convert.Files),
                CheckCommand => [await Check(settings, log, handler)],
                _ => throw new InvalidOperationException($"Unhandled command {command}")
            };

            foreach (var line in lines)
            {
                log.Info(line);
                await stdout.WriteLineAsync(line);
            }
            return 0;
        }
        catch (ConnectorException e)
        {
            log?.Error($"exit {(int)e.Code} ({e.Code}): {e.Message}");
            await Report(stdout, stderr, "BelneVo: " + e.Message);
            // The process exit code is the numeric value of the ExitCode enum member.
            return (int)e.Code;
        }
        catch (Exception e)
        {
            log?.Error($"exit 1: {e}");
            await Report(stdout, stderr, "BelneVo connector failed unexpectedly: " + e.Message
                + (log is null ? "" : " Details: " + log.Path));
            return 1;
        }
    }

    private static async Task Report(TextWriter stdout, TextWriter stderr, string message)
    {
        await stderr.WriteLineAsync(message);
        await stdout.WriteLineAsync(message);
    }

    private static async Task<string> Recognize(Settings settings, Log log, string folder, HttpMessageHandler? handler,
        TimeSpan budget, string inputPath, string outputPath)
    {
        var deadline = new Deadline(budget);
        // Both the API client and the recognizer get the same Deadline and a settings copy whose
        // Timeout is the budget. Conversion therefore uses its one-hour limit instead of the
        // configured one.
        using var api = new BelneVoApi(settings with { Timeout = budget }, log, deadline, handler);
        var recognizer = new Recognizer(settings with { Timeout = budget }, log, deadline, api,
            new JobStore(folder, settings.ApiKey));
        return await recognizer.Run(inputPath, outputPath);
    }

    private static async Task<List<string>> Convert(Settings settings, Log log, string folder, HttpMessageHandler? handler,
        IReadOnlyList<string> files)
    {
        var lines = new List<string>();
        foreach (var file in files)
        {
            // A missing file aborts the whole batch with a Setup exit. Lines gathered for earlier
            // files are then never printed.
            if (!File.Exists(file))
                throw new ConnectorException(ExitCode.Setup, "No such file: " + file, null);

            var inspection = InputInspector.Inspect(file);
            if (!inspection.Recognize)
            {
                // A file the inspector rejects gets a skipped line, and the loop moves on to the
                // next file.
                lines.Add(file + ": skipped, " + inspection.Reason + ".");
                continue;
            }

            var wordCopy = WordCopyPath(file);
            // Each file calls Recognize separately, so each one gets a fresh one-hour Deadline.
            var outcome = await Recognize(settings, log, folder, handler, ConvertTimeout, file, wordCopy);
            lines.Add(file + " -> " + wordCopy + ": " + outcome);
        }
        return lines;
    }

    /// <summary>
    /// For "a/scan.pdf" this gives "a/scan.docx", or "a/scan (BelneVo).docx" if that exists. It
    /// never picks a path that already exists.
    /// </summary>
    private static string WordCopyPath(string scanPath)
    {
        var directory = Path.GetDirectoryName(scanPath);
        var name = Path.GetFileNameWithoutExtension(scanPath);
        foreach (var candidate in new[] { name + ".docx", name + " (BelneVo).docx" })
        {
            // GetDirectoryName can return null, and then the candidate is combined with an empty
            // string, leaving a bare file name.
            var path = Path.Combine(directory ?? "", candidate);
            if (!File.Exists(path))
                return path;
        }
        throw new ConnectorException(ExitCode.Setup,
            $"Both {name}.docx and {name} (BelneVo).docx already exist next to {scanPath}; move one away.", null);
    }

    private static async Task<string> Check(Settings settings, Log log, HttpMessageHandler? handler)
    {
        using var api = new BelneVoApi(settings, log, new Deadline(settings.Timeout), handler);
        var balance = await api.GetBalance();
        // N0 adds group separators, so 1234567 prints as 1,234,567 under an English culture. The
        // part is left out when the count is null.
        var left = balance.CharactersRemaining is long remaining ? $", {remaining:N0} characters left" : "";
        return $"OK: {settings.ApiUrl} accepted the key {settings.KeyHint} ({balance.Billing} account{left}).";
    }
}

public sealed record ApiFailure(int Status, string Code, string Message, TimeSpan? RetryAfter)
{
    /// <summary>
    /// These constants give names to service error codes that are compared against Code.
    /// </summary>
    public const string AccessNotGranted = "API_ACCESS_NOT_GRANTED";
    public const string AlreadyRead = "ALREADY_READ";
    public const string IdempotencyKeyInUse = "IDEMPOTENCY_KEY_IN_USE";

    public JsonElement? Params { get; init; }
}
