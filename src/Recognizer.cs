/*
 * Takes one scan from upload to Word copy: the upload carries the key the job store gives for the
 * input path, and the document is then polled until it settles. A failed document marked retryable
 * is sent back to be read again. The copy is downloaded only once the document lists it.
 */
namespace BelneVo.MemoQ;

/// <summary>One scan through BelneVo: upload it, wait while it is read, download the Word copy.</summary>
public sealed class Recognizer(Settings settings, Log log, Deadline deadline, BelneVoApi api, JobStore jobs)
{
    /// <summary>Returns one line that names the pages read.</summary>
    public async Task<string> Run(string inputPath, string outputPath)
    {
        // Kept back while uploading and polling, so the download still has its request's time.
        var reserve = settings.RequestTimeout;
        var document = await api.UploadScan(inputPath, Path.GetFileName(inputPath), jobs.KeyFor(inputPath), reserve);
        log.Info($"document {document.Id}: {document.Status}");

        // A failed document that is retryable stays in the loop so it is retried; one that is not
        // leaves the loop and is refused below.
        while (!document.Finished || document is { Status: DocumentStatus.Failed, Retryable: true })
        {
            if (document.Status == DocumentStatus.Failed)
            {
                log.Info($"document {document.Id} failed ({document.Error?.Code}: {document.Error?.Message}); trying it again");
                await api.RetryDocument(document.Id);
            }
            // This is asked before each sleep, so the time-out comes while the reserve still
            // covers a request, not in the middle of the download.
            if (!deadline.Allows(settings.PollInterval, reserve))
                throw api.TimedOut($"the reading of document {document.Id}");
            await Task.Delay(settings.PollInterval);

            var previous = document.Status;
            document = await api.GetDocument(document.Id, reserve);
            if (document.Status != previous) log.Info($"document {document.Id}: {document.Status}");
        }

        if (document.Status == DocumentStatus.Failed)
            throw new ConnectorException(ExitCode.Refused,
                $"BelneVo could not read the scan: {document.Error?.Code}: {document.Error?.Message}");
        if (!document.Files.Contains(ApiDocument.CopyFile))
            throw new ConnectorException(ExitCode.Unexpected,
                $"BelneVo completed document {document.Id} without a Word copy (files: {string.Join(", ", document.Files)}).");

        await api.DownloadCopy(document.Id, outputPath, reserve);
        // A missing page count prints "0 pages read."; only a count of exactly 1 drops the s.
        return $"{document.PageCount ?? 0} page{(document.PageCount == 1 ? "" : "s")} read.";
    }
}
