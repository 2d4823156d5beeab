/*
 * Replaces the network under the connector's HTTP client. Every request reaches SendAsync, which
 * records it, lets the test's Answer decide first, and otherwise answers from a fixed table. Run
 * gives each test a temp folder, the fixed key in its environment and short waits.
 */
using System.Collections;
using System.Net;
using System.Text;
using BelneVo.MemoQ;

namespace BelneVo.MemoQ.Tests;

/// <summary>
/// Answers as the BelneVo API would: an upload is accepted as document "d1", every document is
/// completed with two pages, and its Word copy is <see cref="Copy"/>. A test changes an answer
/// through <see cref="Answer"/>, which gets the call ("POST v1/documents") and its number.
/// </summary>
sealed class FakeApi : HttpMessageHandler
{
    public static readonly byte[] Copy = Encoding.UTF8.GetBytes("PK word copy");

    public Func<string, int, HttpResponseMessage?> Answer = (_, _) => null;
    public readonly List<string> Calls = [];
    public readonly List<string> IdempotencyKeys = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // The method plus the path and query without the leading slash, such as "GET
        // v1/documents/d1/download?file=copy&format=docx&notes_language=en", which is the form the
        // tests match against.
        var call = $"{request.Method} {request.RequestUri!.PathAndQuery.TrimStart('/')}";
        Calls.Add(call);
        // One entry is added for each request that carries the header, so a resent upload shows up
        // twice.
        if (request.Headers.TryGetValues("Idempotency-Key", out var keys)) IdempotencyKeys.Add(keys.Single());
        // The count includes this call, so n is 1 the first time a call string is seen and 2 the
        // second time.
        var answer = Answer(call, Calls.Count(c => c == call));
        if (answer is not null) return Task.FromResult(answer);

        // "GET v1/documents/old" splits into "GET v1", "documents" and "old"; a call with no third
        // part, such as GET v1/balance, falls back to d1.
        var id = call.Split('/', '?').ElementAtOrDefault(2) ?? "d1";
        // Retry and download are checked before the last arm, which answers every other call, such
        // as a poll, with a completed document.
        return Task.FromResult(call switch
        {
            "GET v1/balance" => Json(HttpStatusCode.OK, """{"billing":"prepaid","characters_remaining":1234}"""),
            "POST v1/documents" => Json(HttpStatusCode.Accepted, Document("d1", "uploaded")),
            _ when call.EndsWith("/retry") => Json(HttpStatusCode.Accepted, Document(id, "processing")),
            _ when call.Contains("/download?") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Copy) },
            _ => Json(HttpStatusCode.OK, Document(id, "completed")),
        });
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    public static string Document(string id, string status, bool retryable = false) =>
        $$"""
        {"id":"{{id}}","filename":"scan.pdf","status":"{{status}}","page_count":{{(status == "completed" ? "2" : "null")}},
         "files":{{(status == "completed" ? """["copy"]""" : "[]")}},
         "error":{{(status == "failed" ? """{"code":"OCR_FAILED","message":"unreadable"}""" : "null")}},
         "retryable":{{(retryable ? "true" : "false")}},"created_at":"2026-12-01T10:00:00Z"}
        """;

    /// <summary>
    /// code and message are put in unescaped, so they must not hold quotes; parameters is raw JSON
    /// and is null by default.
    /// </summary>
    public static string Error(string code, string message, string parameters = "null") =>
        $$$"""{"error":{"code":"{{{code}}}","message":"{{{message}}}","params":{{{parameters}}}}}""";
}

/// <summary>A folder of its own for one test: the program's folder, its scans and its outputs.</summary>
sealed class Run
{
    public const string Key = "secret-key-5678";
    /// <summary>
    /// The prefix contains spaces, so every path a test builds contains spaces too.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("belnevo memoq ").FullName;
    public readonly FakeApi Api = new();
    public readonly StringWriter Out = new(), Err = new();

    public string Scan(string name, string content = "%PDF-1.4 scan")
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    public string LogText => File.ReadAllText(Path.Combine(Folder, "belnevo-memoq.log"));

    /// <summary>
    /// A test that passes its own adjust loses the 5 ms poll and retry waits and must set its own
    /// timings.
    /// </summary>
    public Task<int> Start(string[] args, string? raw = null, IDictionary? environment = null,
        Func<Settings, Settings>? adjust = null) =>
        App.Run(args, raw ?? string.Join(' ', args), Folder,
            environment ?? new Hashtable { ["BELNEVO_API_KEY"] = Key }, Out, Err, Api,
            adjust ?? (s => s with { PollInterval = TimeSpan.FromMilliseconds(5), RetryBase = TimeSpan.FromMilliseconds(5) }));
}
