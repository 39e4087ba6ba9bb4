using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>The JSON of the begin and confirm POSTs, and the begin answer.</summary>
internal static class UploadPayload
{
  public static string BeginJson(ModelToSend model)
  {
    var stats = model.Glb.Stats;
    return new JsonObject
    {
      ["action"] = "begin",
      ["file_size"] = model.Glb.Glb.Length,
      ["title"] = model.Title,
      ["view_name"] = model.ViewName,
      ["plugin_version"] = model.PluginVersion,
      ["revit_version"] = model.RevitVersion,
      ["triangle_count"] = stats.TriangleCount,
      ["bbox_m"] = new JsonArray(stats.BoundingBoxMetres.X, stats.BoundingBoxMetres.Y, stats.BoundingBoxMetres.Z),
      ["original_offset_m"] = new JsonArray(
        stats.OriginalOffsetMetres.X, stats.OriginalOffsetMetres.Y, stats.OriginalOffsetMetres.Z),
    }.ToJsonString();
  }

  public static string ConfirmJson(string modelId) =>
    new JsonObject { ["action"] = "confirm", ["model_id"] = modelId }.ToJsonString();

  /// <summary>False unless the answer is a JSON object with both model_id and upload_url.</summary>
  public static bool TryReadBeginAnswer(string body, out string modelId, out string uploadUrl)
  {
    modelId = uploadUrl = "";
    try
    {
      if (JsonNode.Parse(body) is not JsonObject answer) return false;
      modelId = answer["model_id"]?.ToString() ?? "";
      uploadUrl = answer["upload_url"]?.ToString() ?? "";
    }
    catch (JsonException) { return false; }
    return modelId.Length > 0 && uploadUrl.Length > 0;
  }
}
