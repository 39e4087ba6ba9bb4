namespace DraraNex.ModelExport.Core.Sending;

/// <summary>
/// A finished export and what the upload says about it. Title is null for an unsaved document.
/// </summary>
public sealed record ModelToSend(
  GlbBuildResult Glb, string? Title, string ViewName, string PluginVersion, string RevitVersion)
{
  /// <summary>The Revit version as "2025.3 (build)", or the one part that is there.</summary>
  public static string RevitAppVersion(string? subVersion, string? build) =>
    string.IsNullOrEmpty(build) ? subVersion ?? "" :
    string.IsNullOrEmpty(subVersion) ? build : $"{subVersion} ({build})";
}
