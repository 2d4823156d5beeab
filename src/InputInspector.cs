namespace BelneVo.MemoQ;

/// <summary>Whether a file is a scan BelneVo reads, and why not.</summary>
public sealed record Inspection(bool Recognize, string? Reason);

public static class InputInspector
{
    /// <summary>The content type of a file, by its extension.</summary>
    public static string MediaType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".tif" or ".tiff" => "image/tiff",
        _ => "application/octet-stream",
    };

    /// <summary>A non-empty PDF or image is recognized; the reason reads after "skipped, ".</summary>
    public static Inspection Inspect(string path)
    {
        if (MediaType(path) == "application/octet-stream")
            return new Inspection(false, "not a PDF or image file");
        if (new FileInfo(path).Length == 0)
            return new Inspection(false, "the file is empty");
        return new Inspection(true, null);
    }
}
