/*
 * The export_model rules shared by the walk and the write host.
 */
using System.Net.Http;
using DraraNex.ModelExport.Core;

namespace DraraNex.Bridge.V2;

public static partial class CadV2Export
{
    /// <summary>Terrain and site categories, by built-in name, that an exported model leaves out.</summary>
    public static bool Excluded(string builtInCategoryName) =>
        ElementRoles.Of(builtInCategoryName) == ElementRole.SiteGeometry;

    /// <summary>An upload URL for the log: scheme, host and path, without the query that carries its signature.</summary>
    public static string SafeUrl(Uri url) => url.GetLeftPart(UriPartial.Path);

    /// <summary>The words of export_model's receipts; export_document's are <see cref="CadV2Document.Text"/>.</summary>
    public static ExportText Text { get; } = new("export_model", "model", ".glb");

    /// <summary>A failed export receipt; a null text means export_model's words.</summary>
    public static ReceiptPayload Failed(string commandId, string reasonCode, string message, long durationMs,
        bool? retryable = null, ExportText? text = null, bool? documentChanged = null) => new()
    {
        CommandId = commandId, Kind = (text ?? Text).Kind, Status = "failed", ReasonCode = reasonCode,
        Message = message, DurationMs = durationMs, Retryable = retryable, DocumentChanged = documentChanged,
    };

    /// <summary>
    /// A thrown export or upload: an upload refused by the server or cut off is retryable
    /// INTERNAL, a timeout is TIME_BUDGET, a model past the byte cap is INVALID_REQUEST, and
    /// anything else is INTERNAL with the exception's text.
    /// </summary>
    public static ReceiptPayload FailedBy(string commandId, Exception ex, int maxBytes, long durationMs, ExportText? text = null)
    {
        var words = text ?? Text;
        return ex switch {
            TimeoutException or TaskCanceledException =>
                Failed(commandId, "TIME_BUDGET", $"The {words.Thing} upload timed out. Try again.", durationMs, true, words),
            HttpRequestException http =>
                Failed(commandId, "INTERNAL", $"The {words.Thing} could not be uploaded ({(http.StatusCode is { } code ? (int)code : "no answer")}). Try again.", durationMs, true, words),
            OutOfMemoryException =>
                Failed(commandId, "INVALID_REQUEST", TooLargeMessage(maxBytes, words), durationMs, false, words),
            _ => Failed(commandId, "INTERNAL", $"the {words.Thing} export failed ({ex.GetType().Name}: {ex.Message})", durationMs, false, words),
        };
    }

    public static string TimeBudgetMessage(int timeBudgetMs, ExportText? text = null) =>
        $"The {(text ?? Text).Thing} could not be sent within {timeBudgetMs / 1000.0:0.#} s. Hide some elements and try again.";

    public static string TooLargeMessage(int maxBytes, ExportText? text = null) =>
        $"The {(text ?? Text).Thing} is larger than {maxBytes / (1024.0 * 1024.0):0.#} MB. Hide some elements and try again.";

    /// <summary>The upload's file name: the title with characters a file name may not hold replaced, and the model extension.</summary>
    public static string FileName(string? title) => SafeName(title, Text);

    internal static string SafeName(string? name, ExportText text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((name ?? string.Empty).Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        return (safe.Length == 0 ? "export" : safe) + text.Extension;
    }
}

/// <summary>What an export receipt names: the command kind, the thing exported and its file extension.</summary>
public sealed record ExportText(string Kind, string Thing, string Extension);
