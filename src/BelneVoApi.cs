using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BelneVo.MemoQ;

// Client for the BelneVo document API: upload a scan, read back what it is doing with it.
public sealed class BelneVoApi : IDisposable
{
    readonly HttpClient _http;
    readonly Settings _settings;
    readonly Log _log;
    readonly Deadline _deadline;

    public BelneVoApi(Settings settings, Log log, Deadline deadline, HttpMessageHandler? handler = null)
    {
        _settings = settings; _log = log; _deadline = deadline;
        // disposeHandler is false, so a handler passed in outlives this client and stays the
        // caller's to dispose.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        _http.BaseAddress = new Uri(settings.ApiUrl.AbsoluteUri.TrimEnd('/') + "/");
        // Each request gets its own time limit in SendOnce.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("belnevo-memoq", Version));
    }

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.2.3+abc" goes out as "1.2.3".
    /// </summary>
    public static string Version =>
        typeof(BelneVoApi).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion.Split('+')[0];

    public void Dispose() => _http.Dispose();

    public async Task<ApiDocument> GetDocument(string id, TimeSpan reserve)
    {
        // A factory rather than a message, because SendOnce disposes each request and a retry
        // needs a fresh one.
        using var response = await Send(
            () => new HttpRequestMessage(HttpMethod.Get, "v1/documents/" + Uri.EscapeDataString(id)),
            "read the document's status", reserve);
        return Parse<ApiDocument>(await response.Content.ReadAsStringAsync());
    }

    public async Task<Balance> GetBalance()
    {
        using var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, "v1/balance"),
            "read the balance", TimeSpan.Zero);
        return Parse<Balance>(await response.Content.ReadAsStringAsync());
    }

    // One attempt only: no answer or a server error is left to the next poll.
    public async Task RetryDocument(string id)
    {
        using var response = await SendOnce(
            new HttpRequestMessage(HttpMethod.Post, "v1/documents/" + Uri.EscapeDataString(id) + "/retry"),
            _settings.RequestTimeout);
        if (response is null || response.IsSuccessStatusCode || (int)response.StatusCode >= 500) return;   // a 5xx: the next poll tells
        var failure = await ReadFailure(response);
        throw new ConnectorException(ExitCode.Refused,
            Describe(failure, "try the document again")) { Failure = failure };
    }

    // The longest part of a response body that goes into a message.
    const int ShownBodyChars = 500;

    /// <summary>
    /// Sends the scan until the API accepts it, names the document that already read it, or refuses
    /// it. Each attempt builds a new request, so the file is opened again.
    /// </summary>
    public async Task<ApiDocument> UploadScan(string path, string uploadName, string idempotencyKey, TimeSpan reserve)
    {
        for (var attempt = 1; ; attempt++)
        {
            TimeSpan? retryAfter = null;
            string? why;
            using (var response = await SendOnce(UploadRequest(path, uploadName, idempotencyKey), _settings.UploadRequestTimeout))
            {
                // Only 202 counts as accepted. Any other 2xx goes through ReadFailure, is not
                // transient, and ends as a refusal.
                if (response is not null && response.StatusCode == HttpStatusCode.Accepted)
                    return Parse<ApiDocument>(await response.Content.ReadAsStringAsync());

                if (response is null) why = "no answer";
                else
                {
                    // Both 409 codes are checked before IsTransient, which would otherwise make a
                    // 409 final.
                    var failure = await ReadFailure(response);
                    // The file was already read: follow the document the answer names.
                    if (failure is { Status: 409, Code: ApiFailure.AlreadyRead })
                        return await AlreadyReadDocument(failure, reserve);

                    // An Idempotency-Key still in use is waited out and the upload sent again.
                    if (failure is { Status: 409, Code: ApiFailure.IdempotencyKeyInUse })
                    {
                        why = $"HTTP {failure.Status} {failure.Code}: {failure.Message}";
                        retryAfter = failure.RetryAfter;
                    }
                    else if (!IsTransient(response.StatusCode))
                        throw new ConnectorException(ExitCode.Refused, Describe(failure, "read the scan")) { Failure = failure };
                    else { why = $"HTTP {failure.Status} {failure.Code}: {failure.Message}"; retryAfter = failure.RetryAfter; }
                }
            }
            // A Retry-After from the server wins over the computed backoff.
            await Wait(retryAfter ?? Backoff(attempt), "upload: " + why, reserve);
        }
    }

    // The Word copy of the document, written to targetPath.
    public async Task DownloadCopy(string id, string targetPath, TimeSpan reserve)
    {
        var query = "file=copy&format=docx&notes_language=" + Settings.QueryValue(_settings.NotesLanguage);
        using var response = await Send(
            () => new HttpRequestMessage(HttpMethod.Get, "v1/documents/" + Uri.EscapeDataString(id) + "/download?" + query),
            "download the Word copy", reserve, readBody: false);
        // Opened only after a success status, so a refused download leaves an existing file at
        // targetPath untouched. FileMode.Create truncates it otherwise.
        await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await response.Content.CopyToAsync(target);
    }

    // The ALREADY_READ answer carries the id of the document that was read before.
    async Task<ApiDocument> AlreadyReadDocument(ApiFailure failure, TimeSpan reserve)
    {
        string? id = failure.Params is { } p && p.TryGetProperty("document_id", out var value) ? value.GetString() : null;
        if (string.IsNullOrEmpty(id))
            throw new ConnectorException(ExitCode.Unexpected,
                "BelneVo answered ALREADY_READ without the document's id: " + failure.Message);
        _log.Info("BelneVo already read this file as document " + id + "; following it");
        return await GetDocument(id, reserve);
    }

    // Uploaded as a scan without translation; the Idempotency-Key lets the API recognise a repeated upload.
    // The file is streamed straight off disk, with the content type taken from the upload name.
    static HttpRequestMessage UploadRequest(string path, string uploadName, string idempotencyKey)
    {
        var scan = new StreamContent(File.OpenRead(path));
        scan.Headers.ContentType = new MediaTypeHeaderValue(InputInspector.MediaType(uploadName));
        var form = new MultipartFormDataContent
        {
            // Part headers are written as UTF-8.
            HeaderEncodingSelector = (_, _) => Encoding.UTF8
        };
        form.Add(Field(new StringContent("scan"), "kind"));
        form.Add(Field(new StringContent("false"), "translate"));
        // The file is sent under the upload name, not under the local path.
        form.Add(Field(scan, "file", uploadName));

        return new HttpRequestMessage(HttpMethod.Post, "v1/documents")
        {
            Content = form,
            Headers = { { "Idempotency-Key", idempotencyKey } }
        };
    }

    // Sets the part's Content-Disposition by hand; quotes in the file name become underscores.
    static HttpContent Field(HttpContent content, string name, string? fileName = null)
    {
        var disposition = $"form-data; name=\"{name}\"" + (fileName is null ? "" : $"; filename=\"{fileName.Replace('"', '_')}\"");
        // Added without validation so the header goes out as built. The UTF-8 selector on the form
        // encodes non-ASCII names.
        content.Headers.TryAddWithoutValidation("Content-Disposition", disposition);
        return content;
    }

    // No answer and transient statuses back off and try again; any
    // other HTTP status is the API's answer already and never cured by retrying.
    async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> request, string action, TimeSpan reserve, bool readBody = true)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A new request each attempt. Headers-only reads leave the body for the caller.
            var response = await SendOnce(request(), _settings.RequestTimeout,
                readBody ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead);
            // The successful response is returned undisposed, and the caller's using owns it.
            if (response is { IsSuccessStatusCode: true }) return response;

            TimeSpan? retryAfter = null;
            string why;
            // A null response is allowed in using and is simply not disposed.
            using (response)
            {
                if (response is null) why = "no answer";
                else
                {
                    var failure = await ReadFailure(response);
                    if (!IsTransient(response.StatusCode))
                        throw new ConnectorException(ExitCode.Refused, Describe(failure, action)) { Failure = failure };
                    why = $"HTTP {failure.Status} {failure.Code}: {failure.Message}";
                    retryAfter = failure.RetryAfter;
                }
            }
            await Wait(retryAfter ?? Backoff(attempt), action + ": " + why, reserve);
        }
    }

    // One attempt within the request timeout and the deadline; no answer comes back as null.
    async Task<HttpResponseMessage?> SendOnce(HttpRequestMessage request, TimeSpan timeout,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // The shorter of the request timeout and what the deadline has left: with 30 s and 12 s
        // remaining, the limit is 12 s.
        var limit = timeout < _deadline.Remaining ? timeout : _deadline.Remaining;
        // With no time left, nothing is sent, the request and an upload's file stream are closed,
        // and the run ends as unavailable.
        if (limit <= TimeSpan.Zero) using (request) throw TimedOut($"{request.Method} {request.RequestUri}");
        using var cancel = new CancellationTokenSource(limit);
        // Disposing the request in finally also disposes its content, which closes an upload's
        // file stream.
        try { return await _http.SendAsync(request, completion, cancel.Token); }
        catch (HttpRequestException ex) { _log.Info($"{request.Method} {request.RequestUri} failed: {ex.Message}"); return null; }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        { _log.Info($"{request.Method} {request.RequestUri} got no answer within {limit.TotalSeconds:0} s"); return null; }
        finally { request.Dispose(); }
    }

    // Wait until the next attempt, or stop when the deadline leaves no room for it.
    async Task Wait(TimeSpan wait, string why, TimeSpan reserve)
    {
        // Deadline.Allows weighs the wait together with the reserve the caller wants left
        // afterwards.
        if (!_deadline.Allows(wait, reserve))
            throw new ConnectorException(ExitCode.Unavailable,
                "BelneVo could not be reached in time (" + why + "). Check the server's internet connection and https://vendor.example, then import the document again.");
        _log.Info($"{why}; asking again in {wait.TotalSeconds:0.#} s");
        await Task.Delay(wait);
    }

    internal ConnectorException TimedOut(string what) => new(ExitCode.Unavailable,
        $"The connector's time limit ({_settings.Timeout.TotalSeconds:0} s) ran out during {what}. " +
        "Import the document again: a scan BelneVo has finished is picked up without being read again.");

    // Doubles up to a cap, then 0.8 to 1.2 times.
    internal TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(Math.Min(
        _settings.RetryBase.TotalMilliseconds * Math.Pow(2, Math.Min(attempt - 1, 16)),
        _settings.RetryCap.TotalMilliseconds) * (0.8 + Random.Shared.NextDouble() * 0.4));

    // Request timeouts, throttling and server errors are worth another attempt.
    static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    internal static string Describe(ApiFailure failure, string action)
    {
        switch (failure)
        {
            // A missing API access is the account's to fix, not a mistyped key.
            case { Status: 403, Code: ApiFailure.AccessNotGranted }:
                return $"This BelneVo account has no API access ({failure.Code}: {failure.Message}). " +
                       "Write to support@vendor.example to have it restored.";
            // Checked after the 403 case. Other 403s fall through to the generic message.
            case { Status: 401 }: return $"BelneVo did not accept the API key ({failure.Status}: {failure.Message}). " +
                "Check the key in belnevo-memoq.json or BELNEVO_API_KEY: it may be mistyped or revoked.";
            default: return $"BelneVo refused to {action}: {failure.Code} (HTTP {failure.Status}): {failure.Message}";
        }
    }

    internal static async Task<ApiFailure> ReadFailure(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        return ParseFailure((int)response.StatusCode, body, RetryAfter(response.Headers.RetryAfter));
    }

    // A structured error object when the API gave one; otherwise whatever there is, shortened.
    internal static ApiFailure ParseFailure(int status, string body, TimeSpan? retryAfter)
    {
        // A known status is shown by its enum name, such as "NotFound". An unknown one is shown by
        // its number, such as "499".
        var statusText = Enum.IsDefined(typeof(HttpStatusCode), status)
            ? ((HttpStatusCode)status).ToString() : status.ToString();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out _))
                {
                    var error = JsonSerializer.Deserialize<ErrorBody>(body)!.Error;
                    return new ApiFailure(status, error.Code, error.Message, retryAfter) { Params = error.Params };
                }
                // detail.ToString() yields raw JSON when detail is an array or object. It is
                // shortened like any body.
                if (doc.RootElement.TryGetProperty("detail", out var detail))
                    return new ApiFailure(status, "VALIDATION_ERROR", Shorten(detail.ToString()), retryAfter);
            }
        }
        catch (JsonException) { }

        // Reached for bodies that are not JSON, such as an HTML page or an empty body, and for
        // JSON with neither "error" nor "detail".
        return new ApiFailure(status, statusText, Shorten(body.Trim()), retryAfter);
    }

    internal static TimeSpan? RetryAfter(RetryConditionHeaderValue? header)
    {
        // Delta is preferred over a date. A negative delta or a date already past both become
        // zero, so the retry happens at once.
        if (header?.Delta is { } seconds) return seconds < TimeSpan.Zero ? TimeSpan.Zero : seconds;
        if (header?.Date is not { } date) return null;
        var wait = date - DateTimeOffset.UtcNow;
        return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
    }

    static T Parse<T>(string body)
    {
        // A body of JSON null is turned into a JsonException, so it gets the same readable message
        // as malformed JSON.
        try { return JsonSerializer.Deserialize<T>(body) ?? throw new JsonException("null"); }
        catch (JsonException ex) { throw new ConnectorException(ExitCode.Unexpected,
            $"BelneVo answered something the connector cannot read as {typeof(T).Name} ({ex.Message}): {Shorten(body)}", ex); }
    }

    /// <summary>
    /// A 1200-character body is shown as its first 500 characters followed by "...".
    /// </summary>
    static string Shorten(string text) => text.Length <= ShownBodyChars ? text : text[..ShownBodyChars] + "...";
}
