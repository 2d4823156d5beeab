namespace BelneVo.MemoQ;

/// <summary>The connector's log file, belnevo-memoq.log, to which each run appends its lines.</summary>
public sealed class Log
{
    const string FileName = "belnevo-memoq.log";

    string? _secret;
    string _hint = "";

    Log(string path) => Path = path;

    public string Path { get; }

    public static Log Open(string folder) => new(System.IO.Path.Combine(folder, FileName));

    /// <summary>From now on every line shows the hint where the secret stood.</summary>
    public void HideSecret(string secret, string hint) { _secret = secret; _hint = hint; }

    public void Info(string message) => Write("INFO ", message);

    public void Error(string message) => Write("ERROR", message);

    void Write(string level, string message)
    {
        if (!string.IsNullOrEmpty(_secret)) message = message.Replace(_secret, _hint);
        File.AppendAllText(Path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}");
    }
}
