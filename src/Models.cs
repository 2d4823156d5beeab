using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVo.MemoQ;

/// <summary>Lifecycle state of a document. <see cref="ApiDocument.Finished"/> is true for completed
/// and failed.</summary>
[JsonConverter(typeof(DocumentStatusConverter))]
public enum DocumentStatus
{
    /// <summary>
    /// Each name, lowercased, is the string Write emits. A new member also needs an arm in
    /// DocumentStatusConverter.Read, or reading it back throws.
    /// </summary>
    Uploaded,
    Processing,
    Completed,
    Failed,
}

/// <summary>Maps the API's lowercase strings onto the enum so a status you do not know
/// fails loudly instead of handing the app an invalid value.</summary>
internal sealed class DocumentStatusConverter : JsonConverter<DocumentStatus>
{
    public override DocumentStatus Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        // A JSON null reaches the last arm and throws JsonException. A number or other non-string
        // token makes GetString throw InvalidOperationException instead.
        string value = reader.GetString()!;
        // Matching is exact and case-sensitive, so "Completed" or " completed" throws like any
        // unknown status.
        return value switch
        {
            "uploaded" => DocumentStatus.Uploaded,
            "processing" => DocumentStatus.Processing,
            "completed" => DocumentStatus.Completed,
            "failed" => DocumentStatus.Failed,
            _ => throw new JsonException(
                "Expected a document status of uploaded, processing, completed or failed, got "
                    + value
            ),
        };
    }

    /// <summary>
    /// Writes the member name in lowercase, e.g. Processing becomes "processing", so Read accepts
    /// what Write produces. Renaming a member changes its wire string.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        DocumentStatus value,
        JsonSerializerOptions options
    ) => writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

/// <summary>What failed on the document.</summary>
public sealed record ApiError(
    [property: JsonPropertyName("code"), JsonRequired] string Code,
    [property: JsonPropertyName("message"), JsonRequired] string Message
);

/// <summary>The API's view of one document.</summary>
public sealed record ApiDocument(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("filename"), JsonRequired] string Filename,
    [property: JsonPropertyName("status"), JsonRequired] DocumentStatus Status,
    [property: JsonPropertyName("page_count"), JsonRequired] int? PageCount,
    [property: JsonPropertyName("files"), JsonRequired] IReadOnlyList<string> Files,
    [property: JsonPropertyName("error"), JsonRequired] ApiError? Error,
    [property: JsonPropertyName("retryable"), JsonRequired] bool Retryable,
    [property: JsonPropertyName("created_at"), JsonRequired] DateTimeOffset CreatedAt
)
{
    /// <summary>A <c>files</c> key.</summary>
    public const string CopyFile = "copy";

    /// <summary>True once the document will not change: completed or failed.</summary>
    public bool Finished => Status is DocumentStatus.Completed or DocumentStatus.Failed;
}

/// <summary>What the account has left.</summary>
public sealed record Balance(
    [property: JsonPropertyName("billing"), JsonRequired] string Billing,
    [property: JsonPropertyName("characters_remaining"), JsonRequired] long? CharactersRemaining
);

/// <summary>The <c>error</c> object of a failed call; <c>Params</c> holds extra values.</summary>
public sealed record ErrorDetail(
    [property: JsonPropertyName("code"), JsonRequired] string Code,
    [property: JsonPropertyName("message"), JsonRequired] string Message,
    [property: JsonPropertyName("params")] JsonElement? Params
);

/// <summary>The shape every error response shares.</summary>
public sealed record ErrorBody(
    [property: JsonPropertyName("error"), JsonRequired] ErrorDetail Error
);
