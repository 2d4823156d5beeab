/*
 * Runs the whole connector through App.Run with FakeApi as its HTTP handler, each test in a fresh
 * Run folder. The tests check exit codes, what lands on the two output streams, the files written
 * and the calls made. The exit codes seen here are 0 for success, 2 for setup faults, 3 for a
 * refusal and 4 for a time-out.
 */
using System.Collections;
using System.Net;

namespace BelneVo.MemoQ.Tests;

public class AppTests
{
    [Fact]
    public async Task MemoQCallWithUnquotedPathsWithSpacesWritesTheWordCopy()
    {
        var run = new Run();
        var input = run.Scan("my scan.pdf");
        var output = Path.Combine(run.Folder, "word copy.docx");

        // The paths are split at every space, as an unquoted call would arrive, and the raw line
        // is passed as well; a copy appears at output only if whole paths are recovered from them.
        var code = await run.Start(input.Split(' ').Concat(output.Split(' ')).ToArray(), input + " " + output);

        Assert.Equal(0, code);
        Assert.Equal("2 pages read.", run.Out.ToString().Trim());
        Assert.Equal(FakeApi.Copy, File.ReadAllBytes(output));
        // notes_language=en is the default from Settings.Load, since the folder holds no settings
        // file.
        Assert.Contains("GET v1/documents/d1/download?file=copy&format=docx&notes_language=en", run.Api.Calls);
    }

    [Fact]
    public async Task ConvertWritesACopyNextToEachScanAndSkipsOtherFiles()
    {
        var run = new Run();
        var pdf = run.Scan("a.pdf");
        var png = run.Scan("b.png");
        var text = run.Scan("notes.txt");
        // Because a.docx already exists, the copy of a.pdf must go to "a (BelneVo).docx", while
        // b.png gets plain b.docx.
        File.WriteAllText(Path.Combine(run.Folder, "a.docx"), "kept");

        // The text file sits between the two scans: it is reported as skipped, and the run still
        // ends with 0.
        Assert.Equal(0, await run.Start(["--convert", pdf, text, png]));

        var copyA = Path.Combine(run.Folder, "a (BelneVo).docx");
        var copyB = Path.Combine(run.Folder, "b.docx");
        Assert.Equal(new[] { $"{pdf} -> {copyA}: 2 pages read.", $"{text}: skipped, not a PDF or image file.",
            $"{png} -> {copyB}: 2 pages read." }, run.Out.ToString().Trim().Split(Environment.NewLine));
        Assert.Equal(FakeApi.Copy, File.ReadAllBytes(copyB));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(run.Folder, "a.docx")));
    }

    [Fact]
    public async Task CheckShowsTheBalance()
    {
        var run = new Run();
        Assert.Equal(0, await run.Start(["--check"]));
        // "...5678" is the hint for Run.Key, and the 1 is the start of the 1234 characters FakeApi
        // reports.
        Assert.StartsWith("OK: https://api.vendor.example/ accepted the key ...5678 (prepaid account, 1", run.Out.ToString());
    }

    [Fact]
    public async Task VersionAndHelpNeedNoKey()
    {
        var run = new Run();
        Assert.Equal(0, await run.Start(["--version"], environment: new Hashtable()));
        Assert.Equal(0, await run.Start(["--help"], environment: new Hashtable()));
        // Both runs write to the same Out, so the version line comes first and the usage text
        // follows it.
        Assert.Matches(@"^belnevo-memoq \d+\.\d+\.\d+\s+Usage:", run.Out.ToString());
    }

    [Theory]
    [InlineData("--check", null)]
    [InlineData("--frobnicate", "secret-key-5678")]
    [InlineData("missing.pdf out.docx", "secret-key-5678")]
    [InlineData("--convert missing.pdf", "secret-key-5678")]
    public async Task SetupFaultsEndWithExitCode2(string line, string? key)
    {
        var run = new Run();
        // Covers no key at all, an unknown option, and missing inputs in both modes; none of them
        // may reach the API.
        var environment = key is null ? new Hashtable() : new Hashtable { ["BELNEVO_API_KEY"] = key };
        Assert.Equal(2, await run.Start(line.Split(' '), environment: environment));
        Assert.Empty(run.Api.Calls);
    }

    [Fact]
    public async Task RefusedKeyEndsWithExitCode3OnBothStreamsAndStaysOutOfTheLog()
    {
        var run = new Run();
        // Every call is refused with a message holding the full key, so the log checks prove the
        // key is cut to its hint before it is written.
        run.Api.Answer = (_, _) => FakeApi.Json(HttpStatusCode.Unauthorized, FakeApi.Error("UNAUTHORIZED", "bad key " + Run.Key));

        Assert.Equal(3, await run.Start([run.Scan("a.pdf"), Path.Combine(run.Folder, "a.docx")]));

        Assert.Contains("did not accept the API key", run.Err.ToString());
        Assert.Contains("did not accept the API key", run.Out.ToString());
        Assert.Contains("bad key ...5678", run.LogText);
        Assert.DoesNotContain(Run.Key, run.LogText);
    }

    [Fact]
    public async Task AlreadyReadFollowsTheDocumentThatReadIt()
    {
        var run = new Run();
        // The upload is answered with 409 naming document old, and FakeApi's default answers for
        // old then carry the run through to its download.
        run.Api.Answer = (call, _) => call == "POST v1/documents"
            ? FakeApi.Json(HttpStatusCode.Conflict, FakeApi.Error("ALREADY_READ", "read before", """{"document_id":"old"}"""))
            : null;

        Assert.Equal(0, await run.Start([run.Scan("a.pdf"), Path.Combine(run.Folder, "a.docx")]));
        Assert.Contains("GET v1/documents/old/download?file=copy&format=docx&notes_language=en", run.Api.Calls);
    }

    [Fact]
    public async Task UnavailableUploadIsSentAgainWithTheSameKey()
    {
        var run = new Run();
        // Only the first upload is refused with 503; the second upload falls through to the
        // default answer.
        run.Api.Answer = (call, n) => call == "POST v1/documents" && n == 1
            ? FakeApi.Json(HttpStatusCode.ServiceUnavailable, FakeApi.Error("BUSY", "try later"))
            : null;

        Assert.Equal(0, await run.Start([run.Scan("a.pdf"), Path.Combine(run.Folder, "a.docx")]));
        Assert.Equal(2, run.Api.IdempotencyKeys.Count);
        Assert.Single(run.Api.IdempotencyKeys.Distinct());
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 3)]
    public async Task FailedDocumentIsRetriedOnlyWhenRetryable(bool retryable, int exitCode)
    {
        var run = new Run();
        // Only the first poll reports failed. After a retry, the next poll gets the default
        // completed answer; without a retry, the run ends with FakeApi's error text.
        run.Api.Answer = (call, n) => call == "GET v1/documents/d1" && n == 1
            ? FakeApi.Json(HttpStatusCode.OK, FakeApi.Document("d1", "failed", retryable))
            : null;

        Assert.Equal(exitCode, await run.Start([run.Scan("a.pdf"), Path.Combine(run.Folder, "a.docx")]));
        Assert.Equal(retryable, run.Api.Calls.Contains("POST v1/documents/d1/retry"));
        if (!retryable) Assert.Contains("OCR_FAILED: unreadable", run.Err.ToString());
    }

    [Fact]
    public async Task TheSameScanImportedAgainSendsTheSameIdempotencyKey()
    {
        var run = new Run();
        var scan = run.Scan("a.pdf");
        var other = run.Scan("b.pdf", "another scan");

        await run.Start([scan, Path.Combine(run.Folder, "1.docx")]);
        await run.Start([other, Path.Combine(run.Folder, "2.docx")]);
        await run.Start([scan, Path.Combine(run.Folder, "3.docx")]);

        var keys = run.Api.IdempotencyKeys;
        Assert.Equal(keys[0], keys[2]);
        Assert.NotEqual(keys[0], keys[1]);
        // Whatever JSON the runs leave in the folder must not hold the API key.
        Assert.DoesNotContain(Run.Key, string.Concat(Directory.GetFiles(run.Folder, "*.json").Select(File.ReadAllText)));
    }

    [Fact]
    public async Task DocumentStillReadingWhenTheTimeLimitRunsOutEndsWithExitCode4()
    {
        var run = new Run();
        run.Api.Answer = (call, _) => call == "GET v1/documents/d1"
            ? FakeApi.Json(HttpStatusCode.OK, FakeApi.Document("d1", "processing"))
            : null;

        // Every poll answers processing and the limits are cut to milliseconds, so the 300 ms
        // budget, with 100 ms of it kept back as the reserve, runs out within the test.
        var code = await run.Start([run.Scan("a.pdf"), Path.Combine(run.Folder, "a.docx")], adjust: s => s with
        {
            Timeout = TimeSpan.FromMilliseconds(300), RequestTimeout = TimeSpan.FromMilliseconds(100),
            PollInterval = TimeSpan.FromMilliseconds(20),
        });

        Assert.Equal(4, code);
        Assert.Contains("Import the document again", run.Err.ToString());
    }
}
