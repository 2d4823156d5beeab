// A stand-in for the BelneVo document API, for trying the connector on this machine: the real
// server can't be had here. It serves only what src/BelneVoApi.cs calls, keeps everything in
// memory, and hands the reading to tesseract-ocr, with poppler-utils' pdftoppm making one image a
// page of a PDF. Start:
//   dotnet run --project stubs/BelneVoServer -- --urls http://127.0.0.1:5080 --key demo-key --characters 100000
// --key takes one or more accepted API keys, separated by commas; each is an account of its own.
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var keys = (app.Configuration["key"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var startingCharacters = long.Parse(app.Configuration["characters"] ?? "100000");
var documents = new List<Document>();
var extensions = new Dictionary<string, string>
{
    ["application/pdf"] = ".pdf", ["image/png"] = ".png", ["image/jpeg"] = ".jpg", ["image/tiff"] = ".tif",
};

app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !keys.Contains(header["Bearer ".Length..]))
    {
        await Error(401, "UNAUTHORIZED", "The API key is missing, mistyped or revoked.").ExecuteAsync(context);
        return;
    }
    context.Items["account"] = header["Bearer ".Length..];
    await next();
});

app.MapGet("/v1/balance", (HttpContext context) =>
{
    lock (documents)
        return Results.Json(new
        {
            billing = "prepaid",
            characters_remaining = startingCharacters - documents.Where(d => d.Account == Account(context)).Sum(d => d.Characters),
        });
});

app.MapPost("/v1/documents", async (HttpContext context) =>
{
    var idempotencyKey = context.Request.Headers["Idempotency-Key"].ToString();
    if (idempotencyKey == "") return Error(400, "IDEMPOTENCY_KEY_MISSING", "An upload needs an Idempotency-Key header.");
    var form = await context.Request.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Error(400, "FILE_MISSING", "The form has no file.");
    if (!extensions.ContainsKey(file.ContentType ?? ""))
        return Error(415, "UNSUPPORTED_MEDIA_TYPE", $"{file.ContentType} is no PDF, PNG, JPEG or TIFF.");
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    var content = stream.ToArray();
    var hash = Convert.ToHexString(SHA256.HashData(content));

    Document document;
    lock (documents)
    {
        var mine = documents.Where(d => d.Account == Account(context)).ToList();
        if (mine.FirstOrDefault(d => d.IdempotencyKey == idempotencyKey) is { } again)
            return Results.Json(again.Json(), statusCode: 202);
        if (mine.FirstOrDefault(d => d.Hash == hash) is { } read)
            return Error(409, "ALREADY_READ", $"This file was read before as document {read.Id}.", new { document_id = read.Id });
        document = new Document(Guid.NewGuid().ToString("N"), Account(context), file.FileName, file.ContentType!,
            content, idempotencyKey, hash);
        documents.Add(document);
    }
    var answer = document.Json();
    _ = Task.Run(() => Read(document));
    return Results.Json(answer, statusCode: 202);
});

app.MapGet("/v1/documents/{id}", (HttpContext context, string id) =>
    Find(context, id) is { } document ? Results.Json(document.Json()) : NotFound(id));

app.MapPost("/v1/documents/{id}/retry", (HttpContext context, string id) =>
{
    if (Find(context, id) is not { } document) return NotFound(id);
    lock (document)
    {
        if (document is not { Status: "failed", Retryable: true })
            return Error(409, "NOT_RETRYABLE", $"Document {id} is {document.Status} and cannot be read again.");
        document.Status = "processing";
    }
    _ = Task.Run(() => Read(document));
    return Results.Json(document.Json(), statusCode: 202);
});

app.MapGet("/v1/documents/{id}/download", (HttpContext context, string id, string? file, string? format) =>
{
    if (file != "copy" || format != "docx")
        return Results.Json(new { detail = $"Only file=copy in format=docx is served, not file={file} format={format}." }, statusCode: 400);
    if (Find(context, id) is not { } document) return NotFound(id);
    if (document.Status != "completed" || document.Pages is not { } pages)
        return Error(409, "NOT_COMPLETED", $"Document {id} is {document.Status}.");
    return Results.File(Docx(pages), "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        Path.GetFileNameWithoutExtension(document.Filename) + ".docx");
});

app.Run();

string Account(HttpContext context) => (string)context.Items["account"]!;

Document? Find(HttpContext context, string id)
{
    lock (documents) return documents.FirstOrDefault(d => d.Id == id && d.Account == Account(context));
}

IResult NotFound(string id) => Error(404, "NOT_FOUND", $"There is no document {id}.");

static IResult Error(int status, string code, string message, object? parameters = null) =>
    Results.Json(new { error = new { code, message, @params = parameters } }, statusCode: status);

// Reads the scan in a folder of its own: a PDF becomes one PNG a page, and tesseract reads each image;
// its text output puts a form feed between pages, so a multi-page TIFF gives its pages too.
async Task Read(Document document)
{
    lock (document) { (document.Status, document.Error, document.Retryable) = ("processing", null, false); }
    var folder = Directory.CreateTempSubdirectory("belnevo-stub-").FullName;
    try
    {
        var scan = Path.Combine(folder, "scan" + extensions[document.ContentType]);
        await File.WriteAllBytesAsync(scan, document.Content);
        var images = new[] { scan };
        if (document.ContentType == "application/pdf")
        {
            await Tool("pdftoppm", "-r", "300", "-png", scan, Path.Combine(folder, "page"));
            images = Directory.GetFiles(folder, "page*.png").Order().ToArray();
        }
        var pages = new List<string>();
        foreach (var image in images)
            pages.AddRange((await Tool("tesseract", image, "stdout")).TrimEnd().Split('\f').Select(p => p.Trim()));
        lock (document)
        {
            (document.Pages, document.Characters, document.Status) = (pages, pages.Sum(p => p.Length), "completed");
        }
    }
    catch (Exception e)
    {
        // A program that cannot be started may be there next time; a file it rejects will not change.
        lock (document)
        {
            (document.Status, document.Retryable) = ("failed", e is Win32Exception);
            document.Error = e is Win32Exception ? ("OCR_UNAVAILABLE", "The OCR program could not be started: " + e.Message)
                : ("UNREADABLE", e.Message);
        }
    }
    finally { Directory.Delete(folder, true); }
}

static async Task<string> Tool(string program, params string[] arguments)
{
    var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
    using var process = Process.Start(start)!;
    var output = process.StandardOutput.ReadToEndAsync();
    var errors = process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    if (process.ExitCode != 0)
        throw new InvalidDataException($"{program} could not read the file: {(await errors).Trim()}");
    return await output;
}

// The plainest Word document: a paragraph a line, a page break between pages.
static byte[] Docx(IReadOnlyList<string> pages)
{
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    var body = string.Join("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>", pages.Select(page => string.Concat(
        page.Split('\n').Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(line)}</w:t></w:r></w:p>"))));
    var parts = new Dictionary<string, string>
    {
        ["[Content_Types].xml"] = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""",
        ["_rels/.rels"] = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""",
        ["word/document.xml"] = $"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:document xmlns:w="{W}"><w:body>{body}</w:body></w:document>""",
    };
    using var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        foreach (var (name, xml) in parts)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
    return stream.ToArray();
}

sealed record Document(string Id, string Account, string Filename, string ContentType, byte[] Content, string IdempotencyKey, string Hash)
{
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "uploaded";
    public List<string>? Pages { get; set; }
    public long Characters { get; set; }
    public (string Code, string Message)? Error { get; set; }
    public bool Retryable { get; set; }

    // The document as the API shows it: what ApiDocument in src/Models.cs reads.
    public object Json()
    {
        lock (this)
            return new
            {
                id = Id, filename = Filename, status = Status, page_count = Pages?.Count,
                files = Status == "completed" ? new[] { "copy" } : [],
                error = Error is var (code, message) ? new { code, message } : null,
                retryable = Retryable, created_at = CreatedAt,
            };
    }
}
