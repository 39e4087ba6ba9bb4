/*
 * The export commands' file and network side, run off the Revit thread: the session's export
 * folder and the manifest of each export written there, the PUT of a finished file to the page's
 * upload URL, and the receipt of a file that was sent. A refused PUT throws HttpRequestException
 * with its status, which CadV2Export.FailedBy answers as a retryable failure.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

public static class CadV2Io
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Records in the session's export folder which command exported what from which document,
    /// and where the model stands on the earth when that is known.</summary>
    public static void WriteManifest(V2Host host, string commandId, string documentKey, string kind, Export.ModelGeo? geo = null)
    {
        Directory.CreateDirectory(host.ExportPath);
        var manifest = new JsonObject
        {
            ["commandId"] = commandId, ["document"] = documentKey, ["kind"] = kind,
            ["writtenAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["geo"] = geo is null ? null : new JsonObject
            {
                ["latitude"] = geo.Latitude, ["longitude"] = geo.Longitude, ["rotationDegrees"] = geo.RotationDegrees,
                ["source"] = geo.Source, ["placeName"] = geo.PlaceName,
            },
        };
        File.WriteAllText(Path.Combine(host.ExportPath, $"manifest-{commandId}.json"), manifest.ToJsonString());
    }

    public static async Task PutAsync(Uri url, HttpContent content)
    {
        using var response = await Http.PutAsync(url, content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>A succeeded export receipt; the details go in its output.</summary>
    public static ReceiptPayload Sent(string commandId, ExportText text, long durationMs, JsonObject details) => new()
    {
        CommandId = commandId, Kind = text.Kind, Status = "succeeded", DurationMs = durationMs,
        DocumentChanged = false, Output = new OutputInfo(details, null, false),
    };
}

/// <summary>A finished export file as the body of its upload, with its size and SHA-256.</summary>
public sealed class CadV2ExportContent : ByteArrayContent
{
    public CadV2ExportContent(Stream data, string mediaType = "model/gltf-binary") : this(ReadAll(data), mediaType) { }

    private CadV2ExportContent(byte[] bytes, string mediaType) : base(bytes)
    {
        Bytes = bytes.LongLength;
        Sha256 = CaptureData.Sha256Hex(bytes);
        Headers.ContentType = new MediaTypeHeaderValue(mediaType);
    }

    public long Bytes { get; }
    public string Sha256 { get; }

    private static byte[] ReadAll(Stream data)
    {
        using var copy = new MemoryStream();
        data.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>What an export_model run produced, for its receipt.</summary>
public sealed class ModelExportReport
{
    public static class Kinds
    {
        public const string Export = "export";
    }

    public string CommandId { get; init; } = "";
    public string Kind { get; init; } = Kinds.Export;
    public string FilePath { get; init; } = "";
    public Uri UploadUrl { get; init; } = null!;
    public uint TriangleCount { get; init; }
    public bool IsWatertight { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public bool Promoted { get; init; }
    public string? ProjectName { get; init; }
    public string FileName { get; init; } = "";
    public string PluginVersion { get; init; } = "";
    public long DurationMs { get; init; }

    /// <summary>Puts the file to the upload URL and answers with the succeeded receipt.</summary>
    public async Task<ReceiptPayload> SendAsync(CadV2ExportContent content, long durationMs)
    {
        await CadV2Io.PutAsync(UploadUrl, content).ConfigureAwait(false);
        return CadV2Io.Sent(CommandId, CadV2Export.Text, durationMs, new JsonObject
        {
            ["fileName"] = FileName, ["projectName"] = ProjectName, ["bytes"] = content.Bytes,
            ["sha256"] = content.Sha256, ["triangles"] = TriangleCount, ["watertight"] = IsWatertight,
            ["warnings"] = Warnings.Count, ["promoted"] = Promoted, ["pluginVersion"] = PluginVersion,
        });
    }
}
