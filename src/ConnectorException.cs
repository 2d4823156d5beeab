namespace BelneVo.MemoQ;

/// <summary>The process's exit code; 0 is success.</summary>
public enum ExitCode
{
    /// <summary>Something the connector did not expect, such as an answer it cannot read.</summary>
    Unexpected = 1,
    /// <summary>Something on this machine to fix: the command line, the settings or a file.</summary>
    Setup = 2,
    /// <summary>BelneVo answered and refused, such as a wrong key or a scan it cannot read.</summary>
    Refused = 3,
    /// <summary>BelneVo could not be reached, or did not finish, in time.</summary>
    Unavailable = 4,
}

/// <summary>A failure that ends the run with its own exit code and a message for the user.</summary>
public sealed class ConnectorException(ExitCode code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public ExitCode Code { get; } = code;

    /// <summary>The API's answer, when the failure is one.</summary>
    public ApiFailure? Failure { get; init; }
}
