/*
 * Builds the run's settings once. A non-blank BELNEVO_API_KEY from the given environment wins over
 * the file's api_key. The JSON file beside the program supplies the address, the overall time
 * limit and the notes language. The per-request timings keep their record defaults unless a caller
 * replaces them with a with-expression, as the tests do. Bad JSON, no key or a non-http address
 * each end the run as a Setup error.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVo.MemoQ;

/// <summary>
/// What the connector runs with: the optional belnevo-memoq.json beside the program, the
/// BELNEVO_API_KEY environment variable, and fixed defaults for the rest.
/// </summary>
public sealed record Settings(string ApiKey, string KeySource, Uri ApiUrl, TimeSpan Timeout, string NotesLanguage)
{
    public const string FileName = "belnevo-memoq.json";
    public const string KeyVariable = "BELNEVO_API_KEY";

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan UploadRequestTimeout { get; init; } = TimeSpan.FromSeconds(300);
    public TimeSpan RetryBase { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan RetryCap { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>The key's last four characters at most, and no more than half of it, so a log or a message never shows it whole.</summary>
    public string KeyHint => "..." + ApiKey[^Math.Min(4, ApiKey.Length / 2)..];

    /// <summary>
    /// Escapes a value for a query string, so "pt br" becomes "pt%20br".
    /// </summary>
    public static string QueryValue(string value) => Uri.EscapeDataString(value);

    public static Settings Load(string folder, IDictionary environment)
    {
        var path = Path.Combine(folder, FileName);
        var file = new SettingsFile();
        if (File.Exists(path))
        {
            // A file holding only null deserializes to null and counts as an empty file.
            try { file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path)) ?? file; }
            catch (JsonException e)
            {
                throw new ConnectorException(ExitCode.Setup, $"{path} is not valid JSON ({e.Message}); fix or remove it.", e);
            }
        }

        // The environment value must be a string and is trimmed; one made only of spaces falls
        // through to the file.
        var (key, source) = environment[KeyVariable] is string variable && variable.Trim() != ""
            ? (variable.Trim(), $"{KeyVariable} environment variable")
            : (file.ApiKey?.Trim(), $"settings file {path}");
        if (string.IsNullOrEmpty(key))
            throw new ConnectorException(ExitCode.Setup,
                $"No BelneVo API key: set {KeyVariable} or put \"api_key\" into {path}.");

        var url = file.ApiUrl ?? "https://api.vendor.example/";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var apiUrl) || apiUrl.Scheme is not ("http" or "https"))
            throw new ConnectorException(ExitCode.Setup,
                $"\"api_url\" in {path} must be an absolute http or https address, not \"{url}\".");

        // With no timeout_seconds the whole run gets 600 seconds, and the notes language defaults
        // to en.
        return new Settings(key, source, apiUrl, TimeSpan.FromSeconds(file.TimeoutSeconds ?? 600), file.NotesLanguage ?? "en");
    }

    /// <summary>
    /// Keys missing from the JSON stay null, which makes Load use its defaults.
    /// </summary>
    sealed record SettingsFile(
        [property: JsonPropertyName("api_key")] string? ApiKey = null,
        [property: JsonPropertyName("api_url")] string? ApiUrl = null,
        [property: JsonPropertyName("timeout_seconds")] double? TimeoutSeconds = null,
        [property: JsonPropertyName("notes_language")] string? NotesLanguage = null);
}
