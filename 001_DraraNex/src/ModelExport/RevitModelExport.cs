/*
 * Exports one 3D view to a GLB and logs what the export kept. It drives a Revit CustomExporter
 * over the view with a ModelExportContext that shares one GlbBuilder, BuildingScope and
 * TextureImages. The scope is closed and both logs are written before the builder is asked for the
 * GLB. It returns a ModelExportOutcome with separate timings for the export pass and the GLB
 * build. When the view gave no triangles, the GLB build is skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using DraraNex.ModelExport.Core;
using DraraNex.Utils;

namespace DraraNex.ModelExport;

/// <summary>
/// The Revit side of a model export: runs <see cref="ModelExportContext"/> over a view and builds the GLB from it.
/// </summary>
internal static class RevitModelExport
{
    /// <summary>The most image bytes an export embeds.</summary>
    private const long MaxTextureBytes = 62_914_560;

    /// <summary>Drives an export over a view.</summary>
    public static ModelExportOutcome Export(View3D view, int levelOfDetail, ScopeOptions scope)
    {
        Document doc = view.Document;
        // The project base point's position is read here and handed to the builder as its Double3
        // origin.
        XYZ basePoint = BasePoint.GetProjectBasePoint(doc).Position;

        GlbBuilder builder = new(new Double3(basePoint.X, basePoint.Y, basePoint.Z));
        // The scope wraps the same builder the context writes to, and it is only read back through
        // Finish once the export has run.
        BuildingScope buildingScope = new(builder, scope);

        // The Revit version string picks which Revit.ini the folder search reads.
        IReadOnlyList<string> textureFolders = TextureFolders.Find(doc.Application.VersionNumber);
        Logger.Debug($"Model export: texture folders: {string.Join(" | ", textureFolders)}");
        TextureImages textures = new(builder, textureFolders, MaxTextureBytes);
        // The context gets the builder, scope and images as shared state, so its counters and
        // Failures can be read off it after the exporter returns.
        ModelExportContext context = new(doc, builder, buildingScope, textures, levelOfDetail);

        Stopwatch stopwatch = Stopwatch.StartNew();

        // With ShouldStopOnError off, an element that fails does not end the export; the context's
        // Failures count is what reports it.
        using (CustomExporter exporter = new(doc, context) { ShouldStopOnError = false })
            exporter.Export(view);

        // Elapsed is read after Finish, so ExportTime includes closing the scope as well as the
        // traversal.
        ScopeReport scopeReport = buildingScope.Finish();
        TimeSpan exportTime = stopwatch.Elapsed;

        LogScope(scope, scopeReport);
        LogImages(textures.Report());

        Logger.Info(
            $"Model export: faces with an image: {context.FacesInFeet} placed as Revit gave them (flat), " +
            $"{context.FacesRescaled} scaled to feet (curved), {context.FacesWithoutImage} without an even scale " +
            "(in the image's average colour)");

        // With no triangles the builder is never built, Glb is null and BuildTime is zero.
        if (builder.TriangleCount == 0)
            return new ModelExportOutcome(null, scopeReport, context.PolymeshCount, context.Failures, exportTime, TimeSpan.Zero);

        // Restarting makes BuildTime cover only the GLB build, not the export pass.
        stopwatch.Restart();
        GlbBuildResult built = builder.Build(Generator);
        return new ModelExportOutcome(built, scopeReport, context.PolymeshCount, context.Failures, exportTime, stopwatch.Elapsed);
    }

    /// <summary>
    /// What became of the appearance images: how many were embedded, left out over the budget, not found or unreadable.
    /// </summary>
    private static void LogImages(TextureImageReport report)
    {
        // Invariant culture rather than the user's, so the log reads the same whatever the locale is
        Logger.Info(string.Format(CultureInfo.InvariantCulture,
            "Model export: {0} images embedded ({1:0.0} MB), {2} left out over the {3:0} MB budget, {4} not found, {5} unreadable",
            report.Embedded, report.EmbeddedBytes / 1_048_576.0, report.OverBudget, MaxTextureBytes / 1_048_576.0,
            report.NotFound.Count, report.Unreadable.Count));
        // Not-found names are quoted so an empty or padded name still shows; unreadable and alpha
        // names are listed without quotes.
        foreach (string name in report.NotFound)
            Logger.Info($"Model export:   image not found: '{name}'");
        foreach (string name in report.Unreadable)
            Logger.Info($"Model export:   image unreadable: {name}");

        // Alpha images get a line each, but they are not counted in the summary line above.
        foreach (string name in report.Alpha)
            Logger.Info($"Model export:   image alpha: {name}");
    }

    /// <summary>
    /// The count that matters is <c>dropped</c> within the categories that should go, and the whole point of it is to
    /// confirm an exclusion fired. Logging the rest too is what makes that a search rather than a guess about what else
    /// was in the view.
    /// </summary>
    private static void LogScope(ScopeOptions options, ScopeReport report)
    {
        Logger.Info(
            $"Model export: BuildingOnly={options.BuildingOnly}, IncludeSiteGeometry={options.IncludeSiteGeometry}, " +
                $"ExcludeEntourage={options.ExcludeEntourage}");

        // A footprint is logged even when BuildingOnly is off, with a note that it was not
        // applied.
        if (report.BuildingFootprint is { } footprint)
        {
            Logger.Info(FormattableString.Invariant(
                $"Model export: building footprint {footprint.WidthMetres:0.0} x {footprint.DepthMetres:0.0} m") +
                (options.BuildingOnly ? "" : ", not applied (BuildingOnly=false)"));
        }
        else if (options.BuildingOnly)
        {
            Logger.Warning(
                "Model export: no walls, curtain walls, doors, windows, columns, structural framing, roofs, stairs or " +
                "railings in this view, so there is no building footprint to scope to; sending every element regardless of " +
                "its position");
        }

        // Rows sort by the role's enum order, then by kept plus dropped, largest first; for
        // example 40 kept 2 dropped sorts above 10 kept 30 dropped.
        foreach ((string label, CategoryCount count) in report.Categories
            .OrderBy(c => c.Value.Role).ThenByDescending(c => c.Value.Kept + c.Value.Dropped))
        {
            // Counts are right-aligned to six characters so the columns line up, and an empty
            // category label prints as "(no category)".
            Logger.Info(
                $"Model export:   {count.Kept,6} kept {count.Dropped,6} dropped  {(label.Length > 0 ? label : "(no category)")} " +
                $"({RoleName(count.Role)})");
        }
    }

    /// <summary>
    /// Any role not named here prints as "by footprint".
    /// </summary>
    private static string RoleName(ElementRole role) => role switch
    {
        ElementRole.Anchor         => "anchor",
        ElementRole.SiteGeometry   => "site geometry",
        ElementRole.Entourage      => "entourage",
        ElementRole.NeverSent      => "never sent",
        _                          => "by footprint",
    };

    public static readonly string Generator =
        "Northwind Studio for Revit " + (typeof(RevitModelExport).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
}


/// <summary>What an export produced. <see cref="Glb"/> is null when the view gave no triangles.</summary>
internal sealed record ModelExportOutcome(
    GlbBuildResult? Glb, ScopeReport? Scope, int PolymeshCount, int Failures, TimeSpan ExportTime, TimeSpan BuildTime);
