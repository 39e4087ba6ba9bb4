using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using DraraNex.ModelExport.Core;
using DraraNex.Utils;

using ModelScopeOptions = DraraNex.ModelExport.Core.ScopeOptions;

#nullable enable

namespace DraraNex.ModelExport;

/// <summary>Everything one export produced, handed back to the caller.</summary>
internal sealed record ModelExportOutcome(
    GlbBuildResult? Glb,
    ScopeReport Scope,
    int PolymeshCount,
    int Failures,
    TimeSpan ExportTime,
    TimeSpan BuildTime);

/// <summary>
/// Extracts the model behind the active 3D view as a glTF 2.0 binary (GLB).
///
/// A CustomExporter streams the geometry on the Revit thread as polymeshes in model
/// coordinates. The GlbBuilder is given the Project Base Point as the offset for every
/// vertex, and the building scope decides which elements are kept.
/// </summary>
internal static class RevitModelExport
{
    /// <summary>The most image data embedded into one GLB.</summary>
    private const long ImageBudgetBytes = 60L * 1024 * 1024;

    /// <summary>Written into every file as its producer.</summary>
    public static readonly string Generator = "Solrinex AI for Revit " +
        (typeof(RevitModelExport).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>Runs on the Revit thread. Blocks until Revit has finished streaming the 3D view.</summary>
    public static ModelExportOutcome Export(View3D view, int levelOfDetail, ModelScopeOptions scope)
    {
        Document document = view.Document;

        // Measured from the Project Base Point, in Revit's internal units (decimal feet).
        XYZ pbp = BasePoint.GetProjectBasePoint(document).Position;
        // Every vertex is offset by the Project Base Point, so the GLB origin sits at that point
        // rather than at Revit's internal origin.
        GlbBuilder builder = new GlbBuilder(new Double3(pbp.X, pbp.Y, pbp.Z));
        // The scope sees each element through the builder, so what it drops never reaches the GLB.
        BuildingScope reckoning = new BuildingScope(builder, scope);

        // Families can name their texture images by path rather than embedding them, and
        // Revit resolves those against its material libraries. The images are looked up in
        // the same folders so that they go inside the GLB.
        IReadOnlyList<string> folders = TextureFolders.Find(document.Application.VersionNumber);
        Logger.Debug("Model export: texture folders: " + string.Join(" | ", folders));

        // Images beyond the 60 MB budget are left out and counted as over budget rather than
        // failing the export.
        TextureImages images = new TextureImages(builder, folders, ImageBudgetBytes);

        ModelExportContext context = new ModelExportContext(document, builder, reckoning, images, levelOfDetail);
        Stopwatch stopwatch = Stopwatch.StartNew();
        using (CustomExporter exporter = new CustomExporter(document, context))
        {
            // An element that fails to export does not stop the export.
            exporter.ShouldStopOnError = false;
            // Export blocks until Revit has streamed the whole view, so everything after this line
            // sees the complete geometry.
            exporter.Export(view);
        }
        // Finish comes after streaming ends, because the report counts every element the scope
        // saw.
        ScopeReport report = reckoning.Finish();
        TimeSpan exportTime = stopwatch.Elapsed;

        LogScope(scope, report);
        LogImages(images.Report());
        Logger.Info($"Model export: faces with an image: {context.FacesInFeet} placed as Revit gave them (flat), " +
            $"{context.FacesRescaled} scaled to feet (curved), {context.FacesWithoutImage} without an even scale " +
            $"(in the image's average colour)");

        // An empty view, or one whose every element was dropped, yields no GLB; the outcome still
        // carries the scope report and the counts, with a zero build time.
        if (builder.TriangleCount == 0)
        {
            return new ModelExportOutcome(null, report, context.PolymeshCount, context.Failures, exportTime, TimeSpan.Zero);
        }

        // The stopwatch is restarted so that BuildTime measures the GLB build alone, apart from
        // ExportTime.
        stopwatch.Restart();
        GlbBuildResult glb = builder.Build(Generator);
        return new ModelExportOutcome(glb, report, context.PolymeshCount, context.Failures, exportTime, stopwatch.Elapsed);
    }

    private static void LogImages(TextureImageReport report)
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;

        // Sizes are shown in MB (bytes / 1048576), so a 62914560 byte budget is logged as 60 MB.
        string summary = "Model export: {0} images embedded ({1:0.0} MB), {2} left out over the {3:0} MB budget, " +
            "{4} not found, {5} unreadable";
        // The invariant culture keeps the decimal point a dot whatever the user's locale.
        Logger.Info(string.Format(invariant, summary,
            report.Embedded,
            report.EmbeddedBytes / (1024.0 * 1024.0),
            report.OverBudget,
            ImageBudgetBytes / (1024.0 * 1024.0),
            report.NotFound.Count,
            report.Unreadable.Count));

        // Every image that was not found is listed by the path it was named by.
        foreach (string path in report.NotFound)
        {
            Logger.Info($"Model export:   image not found: '{path}'");
        }

        foreach (string bad in report.Unreadable)
        {
            Logger.Info($"Model export:   image unreadable: {bad}");
        }

        foreach (string alpha in report.Alpha)
        {
            Logger.Info($"Model export:   image alpha: {alpha}");
        }
    }

    private static void LogScope(ModelScopeOptions options, ScopeReport report)
    {
        Logger.Info($"Model export: BuildingOnly={options.BuildingOnly}, IncludeSiteGeometry={options.IncludeSiteGeometry}, " +
            $"ExcludeEntourage={options.ExcludeEntourage}");

        // A footprint can be found even when BuildingOnly is off; it is then logged but not
        // applied.
        if (report.BuildingFootprint is { } footprint)
        {
            Logger.Info(FormattableString.Invariant(
                $"Model export: building footprint {footprint.WidthMetres:0.0} x {footprint.DepthMetres:0.0} m") +
                (options.BuildingOnly ? "" : ", not applied (BuildingOnly=false)"));
        }
        else if (options.BuildingOnly)
        {
            // Without a footprint the BuildingOnly option cannot narrow anything, so every element
            // is sent.
            Logger.Warning("Model export: no walls, curtain walls, doors, windows, columns, structural framing, roofs, " +
                "stairs or railings in this view, so there is no building footprint to scope to; sending every element " +
                "regardless of its position");
        }

        // Categories are grouped by role, and within a role the busiest come first by kept plus
        // dropped.
        foreach ((string category, CategoryCount count) in report.Categories
            .OrderBy(c => c.Value.Role).ThenByDescending(c => c.Value.Kept + c.Value.Dropped))
        {
            // An empty category name is shown as "(no category)" so the line stays readable.
            Logger.Info($"Model export:   {count.Kept,6} kept {count.Dropped,6} dropped  " +
                $"{(category.Length > 0 ? category : "(no category)")} ({RoleName(count.Role)})");
        }
    }

    /// <summary>
    /// Any role not listed here is decided by the footprint.
    /// </summary>
    private static string RoleName(ElementRole role) => role switch
    {
        ElementRole.Anchor => "anchor",
        ElementRole.SiteGeometry => "site geometry",
        ElementRole.Entourage => "entourage",
        ElementRole.NeverSent => "never sent",
        _ => "by footprint",
    };
}
